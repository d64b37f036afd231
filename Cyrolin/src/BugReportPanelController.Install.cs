/*
 * Installs one persistent bug-report controller that survives scene loads. It builds two UI
 * Toolkit documents from a caller's visual tree asset: a modal report form, and a separate panel
 * holding only the entry button, sorted one step below the form. It then wires the form's fields,
 * category buttons, switches and localization. Open requests go through RequestOpenFor, which
 * either reopens a kept draft or gathers fresh evidence and starts a coroutine. It sets _opening
 * first, so later requests are ignored until that coroutine finishes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public sealed partial class BugReportPanelController : MonoBehaviour
{
	/// <summary>
	/// Sends a pooled submit event at the close button, so it reacts as it would to keyboard or
	/// gamepad submit; the using statement returns the event to the pool.
	/// </summary>
	private static void SubmitNavigationClose(Button close)
	{
		using NavigationSubmitEvent e = NavigationSubmitEvent.GetPooled();
		e.target = close;
		close.SendEvent(e);
	}
	public static BugReportPanelController Instance { get; private set; }
	/// <summary>
	/// A non-null target is its own draft key. Untargeted feedback drafts share FeedbackDraftKey,
	/// and every other untargeted type shares one common key.
	/// </summary>
	private static string DraftKey(string target, string type)
	{
		return target ?? (type == "feedback" ? FeedbackDraftKey : "");
	}
	/// <summary>
	/// True only for untargeted feedback; a feedback-type draft aimed at a player does not count.
	/// </summary>
	private bool Feedback => _type == "feedback" && _target == null;
	public VisualElement Root => _root;
	public bool IsShown => _shown;
	public string RequestId => _requestId;
	public bool IsOpening => _opening;
	public string CaptureUtc { get; private set; }
	public string SourceScreens { get; private set; }
	public string SourceAction { get; private set; }
	public bool EntryCoversAction { get; private set; }
	/// <summary>
	/// Matches either the form document or the entry-button document, while OwnsForm below matches
	/// only the form.
	/// </summary>
	public static bool Owns(UIDocument document)
	{
		return Instance != null && (Instance._document == document || Instance._entryDocument == document);
	}
	internal static bool OwnsForm(UIDocument document)
	{
		return Instance != null && Instance._document == document;
	}
	/// <summary>
	/// Repeated calls return the existing instance. An incomplete source returns null before
	/// anything is created or registered.
	/// </summary>
	public static BugReportPanelController Install(UIDocument source)
	{
		if (Instance != null) return Instance;
		if (source == null || source.panelSettings == null || source.visualTreeAsset == null) return null;
		GameObject holder = new("Persistent bug report");
		DontDestroyOnLoad(holder);
		BugReportPanelController controller = holder.AddComponent<BugReportPanelController>();
		// Instance is assigned before Bind runs, because Bind adds the new-report button only when
		// Instance == this.
		Instance = controller;
		controller._ownedSettings = UiScale.CreateSettings(source.panelSettings);
		controller._ownedSettings.name = "Bug report private settings";
		// A null target texture makes the panel draw to the screen, and the very high sorting
		// order puts the form above panels that sort lower.
		controller._ownedSettings.targetTexture = null;
		controller._ownedSettings.clearColor = false;
		UiScale.ConfigureMenu(controller._ownedSettings, 0f);
		controller._ownedSettings.sortingOrder = 32767f;
		GameObject form = new("Bug report form");
		form.transform.SetParent(holder.transform, false);
		UIDocument document = form.AddComponent<UIDocument>();
		document.panelSettings = controller._ownedSettings;
		document.visualTreeAsset = source.visualTreeAsset;
		// The shared asset also contains a settings subtree, so it is removed to leave only the
		// bug-report UI.
		document.rootVisualElement.Q("settings")?.RemoveFromHierarchy();
		controller.Bind(document);
		controller.InstallEntry(source);
		// These static events are subscribed once, on an object kept alive by DontDestroyOnLoad.
		SceneManager.activeSceneChanged += controller.SceneChanged;
		SceneManager.sceneLoaded += PlacementSceneLoaded;
		KeptWindow.VisibilityChanged += PlacementVisibilityChanged;
		PlacementDocumentsChanged();
		return controller;
	}
	/// <summary>
	/// Builds the always-visible entry button on its own document. It sorts one below the form, so
	/// an open form covers it.
	/// </summary>
	private void InstallEntry(UIDocument source)
	{
		GameObject container = new GameObject("Report bug entry");
		container.transform.SetParent(transform, false);
		_entrySettings = UiScale.CreateSettings(source.panelSettings);
		_entrySettings.name = "Bug report entry settings";
		_entrySettings.targetTexture = null;
		_entrySettings.clearColor = false;
		_entrySettings.sortingOrder = _ownedSettings.sortingOrder - 1f;
		SharedPopupController.ConfigurePanel(_entrySettings, Screen.width, Screen.height);
		_entryDocument = container.AddComponent<UIDocument>();
		_entryDocument.panelSettings = _entrySettings;
		_entryDocument.visualTreeAsset = source.visualTreeAsset;
		_entryDocument.rootVisualElement.pickingMode = PickingMode.Ignore;
		_entryDocument.rootVisualElement.Q("settings")?.RemoveFromHierarchy();
		VisualElement root = _entryDocument.rootVisualElement.Q("bug-report");
		// Drops the form content copied from the asset, so this panel keeps only the bug-report
		// container as a holder for the button.
		root.Clear();
		root.pickingMode = PickingMode.Ignore;
		root.style.display = DisplayStyle.Flex;
		root.style.backgroundColor = Color.clear;
		_entry = new Button(() => RequestOpen("Report bug")) { name = "report-bug-entry" };
		_entry.AddToClassList("bug-report-entry");
		_entry.style.position = Position.Absolute;
		VisualElement icon = new VisualElement { name = "report-bug-entry-icon", pickingMode = PickingMode.Ignore };
		list_of_resourcesDB catalog = list_of_resourcesDB.instance;
		Sprite bugReportSprite = catalog != null ? catalog.getCachedSpriteFromUi2Atlas("bug_report_v3") : null;
		AtlasIcon.Set(icon, bugReportSprite, true);
		_entry.Add(icon);
		Label visibleLabel = new Label { name = "report-bug-entry-label", pickingMode = PickingMode.Ignore };
		_entry.Add(visibleLabel);
		root.Add(_entry);
		_entryLocalization = new Assets.SimpleLocalization.LocalizedVisualTree(root, () =>
			_entry.tooltip = Local("heading", "Report a bug"));
		_entryLocalization.Bind(visibleLabel, "ui.bugreport.entry", "Report");
		_entryLocalization.Refresh();
		// Runs after every element is added, so the entry button is the only thing on this panel
		// that takes pointer hits and the rest passes through to the game.
		foreach (VisualElement element in _entryDocument.rootVisualElement.Query<VisualElement>().ToList())
			element.pickingMode = element == _entry ? PickingMode.Position : PickingMode.Ignore;
		// Trickle-down, so the source input is remembered before the click handler calls
		// RequestOpen. Only a primary-button press counts, with no open in progress and an
		// authenticated account.
		_entry.RegisterCallback<PointerDownEvent>(evt =>
		{
			if (evt.button == 0 && !_opening && !_shown && HasAuthenticatedAccount())
			{
				RememberSourceInput();
			}
		}, TrickleDown.TrickleDown);
		// Deferred to a later tick so the click, which may set _opening, runs first. If no open
		// started, the remembered input is dropped.
		_entry.RegisterCallback<PointerUpEvent>(_ => _entry.schedule.Execute(() =>
		{
			if (!_opening && !_shown) _sourceInputSaved = false;
		}), TrickleDown.TrickleDown);
		_entry.RegisterCallback<PointerCancelEvent>(_ =>
		{
			if (!_opening && !_shown) _sourceInputSaved = false;
		}, TrickleDown.TrickleDown);
		// Bubble-phase stops keep presses on the entry button from reaching handlers outside it.
		_entry.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
		_entry.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
		_entry.RegisterCallback<ClickEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
		InstallQuickNavigation(root);
		RefreshViewport();
	}
	/// <summary>
	/// Every id is looked up under the "ui.bugreport." prefix, for example "close" becomes
	/// "ui.bugreport.close".
	/// </summary>
	public static string Local(string id, string fallback)
	{
		return ArmoryLocalizationHelper.LocalizeWithFallback("ui.bugreport." + id, fallback);
	}
	public void Bind(UIDocument document)
	{
		_document = document;
		_root = document.rootVisualElement.Q("bug-report");
		_root.AddToClassList("ll-safe-area");
		_root.RemoveFromClassList("bug-report");
		_root.AddToClassList("bug-report-modal");
		// Disposes the previous localization tree so a repeated Bind leaves only one refresher on
		// the form.
		_localization?.Dispose();
		_localization = new Assets.SimpleLocalization.LocalizedVisualTree(_root, () =>
		{
		_close.tooltip = Local("close", "Close");
		LabelToggles();
		});
		document.rootVisualElement.pickingMode = PickingMode.Ignore;
		PopupBackdropSkin.Apply(document.rootVisualElement);
		// Pointer, click and key events are stopped as they bubble out of the form, so the screen
		// beneath does not act on them.
		_root.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
		_root.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
		_root.RegisterCallback<ClickEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
		// Escape is swallowed in the trickle phase only while a report text field owns the
		// keyboard, so it reaches no other handler.
		_root.RegisterCallback<KeyDownEvent>(evt =>
		{
			if (evt.keyCode == KeyCode.Escape && ReportTextFieldOwnsKeyboard())
				evt.StopImmediatePropagation();
		}, TrickleDown.TrickleDown);
		_root.RegisterCallback<KeyDownEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
		_title = _root.Q<TextField>("bug-report-title");
		_text = _root.Q<TextField>("bug-report-text");
		_answer = _root.Q<TextField>("bug-report-answer");
		_localization.Bind(_root.Q<Label>("bug-report-heading"), HeadingText);
		_localization.Bind(_root.Q<Label>("bug-report-text-label"), PromptText);
		_localization.Bind(_root.Q<Label>("bug-report-device-heading"), () =>
			(_type == "idea" || Feedback) && _target == null ? Local("today", "Today") : Local("sentWith", "Sent with your report"));
		_localization.Bind(_root.Q<Label>("bug-report-device"), "ui.bugreport.deviceAdded", "Device info is added.");
		_localization.Bind(_root.Q<Label>("bug-report-privacy"), "ui.bugreport.privacy",
			"Your report and screenshot are sent to the developers. Do not include private information.");
		_localization.Bind(_root.Q<Label>("bug-report-success-text"), () =>
			string.Format(Local(_statusKey, _statusFallback), _statusArgs));
		_localization.Bind(_root.Q<Button>("bug-report-success-close"), "ui.bugreport.done", "Done");
		_root.Q<Button>("bug-report-success-close").clicked += Close;
		_root.Q<Button>("bug-report-send").clicked += Send;
		_contactSupport = new Button(() =>
		{
			string message = string.Format(Local(_statusKey, _statusFallback), _statusArgs);
			SupportContact.StartSupportFlow(ObjectHelper.Current, "bug_report_delivery", _statusKey, message, _requestId, _includeLog);
		}) { name = "bug-report-contact-support" };
		_contactSupport.AddToClassList("ll-btn"); _contactSupport.AddToClassList("ll-v3-button"); _contactSupport.AddToClassList("bug-report-footer-button");
		_contactSupport.style.display = DisplayStyle.None;
		// Contact support goes just before Send and stays hidden until display is changed
		// elsewhere.
		_root.Q<Button>("bug-report-send").parent.Insert(_root.Q<Button>("bug-report-send").parent.IndexOf(_root.Q<Button>("bug-report-send")), _contactSupport);
		_localization.Bind(_contactSupport, () => SupportContact.ButtonLabel());
		_close = _root.Q<Button>("bug-report-close");
		_close.tooltip = Local("close", "Close");
		_close.clicked += Close;
		// The new-report button exists only on the installed instance. It is inserted before
		// contact support, giving the order New report, Contact support, Send.
		if (Instance == this)
		{
			_newReport = F3(new Button(NewReport) { name = "bug-report-new" }, "bug-report-footer-button");
			_root.Q<Button>("bug-report-send").parent.Insert(_root.Q<Button>("bug-report-send").parent.IndexOf(_contactSupport), _newReport);
			_localization.Bind(_newReport, () => _confirmNew ? Local("discardAndCapture", "Discard and capture") : Local("newReport", "New report"));
		}
		// These four arrays are index-aligned. The "other" and "player" categories have no icon.
		string[] cats = { "bug", "ui", "performance", "crash", "other", "player" };
		string[] keys = { "kindGameplay", "kindScreen", "kindSlow", "crash", "other", "player" };
		string[] fallbacks = { "Gameplay", "Screen", "Slow", "Crash", "Other", "Player" };
		string[] categoryIcons = { "chat_emoji_2694", "menu_v3_infobtn", "icon_merchant_clock", "chat_emoji_274c", null, null };
		for (int i = 0; i < cats.Length; i++)
		{
			string id = cats[i]; string key = keys[i]; string fallback = fallbacks[i];
			// id is a per-iteration local, so each button's lambda keeps its own category.
			Button b = F3(new Button(() => { _category = id; Refresh(); }) { name = "report-category-" + id }, "bug-report-kind");
			// The crash and player buttons get the last-in-row style class.
			if (id == "crash" || id == "player")
				b.AddToClassList("bug-report-kind--last");
			AtlasIcon.SetUi2(Part("bug-report-kind-icon", b), categoryIcons[i]);
			Text("bug-report-kind-label", b, () => Local(key, fallback));
			_root.Q("bug-report-categories").Add(b);
		}
		_title.RegisterValueChangedCallback(_ => Edited());
		_text.RegisterValueChangedCallback(_ => Edited());
		foreach (TextField field in new[] { _title, _text, _answer })
		{
			CallbackEventHandler target = field;
			target.RegisterCallback<FocusInEvent>(_ =>
			{
				// The earlier block state is saved only when no field already holds the block.
				// Moving focus between fields therefore cannot overwrite it with the block this
				// code itself set.
				if (!_blocking) _previousInput = InputBlocked();
				_blocking = true;
				SetInputBlock(true);
			}, TrickleDown.NoTrickleDown);
			target.RegisterCallback<FocusOutEvent>(_ => ReleaseInput(), TrickleDown.NoTrickleDown);
		}
		// The attach choice is remembered for later drafts, except when the report type is idea.
		_root.Q<Button>("bug-report-attach").clicked += () => { _attach = !_attach; if (_type != "idea") _attachChoice = _attach; Refresh(); };
		Button attach = _root.Q<Button>("bug-report-attach");
		attach.RemoveFromClassList("unity-button");
		Text("bug-report-switch-label", attach, () => _screenshot == null
			? Local("noScreenshot", "Screenshot unavailable")
			: Local("screenPicture", "Screen picture"));
		AddSwitch(attach);
		_includeLogToggle = new Toggle { name = "bug-report-include-log", value = true };
		_includeLogToggle.RegisterValueChangedCallback(e => { _includeLog = e.newValue; Refresh(); });
		// The log switch goes right after attach and defaults on. The previous-session switch
		// follows it and defaults off.
		attach.parent.Insert(attach.parent.IndexOf(attach) + 1, _includeLogToggle);
		_includePreviousToggle = new Toggle { name = "bug-report-include-previous", value = false };
		_includePreviousToggle.RegisterValueChangedCallback(e => { _includePrevious = e.newValue; Refresh(); });
		attach.parent.Insert(attach.parent.IndexOf(_includeLogToggle) + 1, _includePreviousToggle);
		AddSwitch(_includeLogToggle);
		AddSwitch(_includePreviousToggle);
		Label diagnostics = new Label { name = "bug-report-diagnostics" };
		diagnostics.AddToClassList("ll-v3-note");
		diagnostics.AddToClassList("bug-report-wrap");
		VisualElement notices = new VisualElement { name = "bug-report-notices" };
		notices.AddToClassList("bug-report-notices");
		_root.Q(null, "bug-report-attachment").Add(notices);
		notices.Add(diagnostics);
		_localization.Bind(diagnostics, "ui.bugreport.diagnostics", "Support receives your account details, IP address, device ID, device info, game state and the evidence you select. Logs are filtered, but may still show game details.");
		KeptWindow.NotifyVisibility(_root, _shown);
		_localization.Bind(_root.Q<Button>("bug-report-send"), SendLabel);
		_localization.Bind(_root.Q<Label>("bug-report-status"), FooterText);
		BindPages();
		LayoutClose(_document.panelSettings.scale);
	}
	public void OpenFromSettings(SettingsPanelController settings) { RequestOpen("Settings / Report bug"); }
	public void OpenReportPlayer(string name)
	{
		// An empty name opens nothing. Other names are cut to 32 characters before becoming the
		// report target.
		if (string.IsNullOrEmpty(name)) return;
		RequestOpenFor("Report player", BugReportRequest.Cut(name, 32));
	}
	/// <summary>
	/// Collects the evidence attached to a report.
	/// </summary>
	private Evidence Snapshot(PlayerGeneral player, BugReportScreenshot screenshot)
	{
		Evidence evidence = new()
		{
			Screenshot = screenshot,
			Owner = OwnerKey(player),
			Utc = CaptureUtc ?? DateTime.UtcNow.ToString("O"),
			Device = CollectDevice(),
			Context = CollectContext(player)
		};
		// Freezes the log at this moment and sets LogTruncated through the out argument.
		evidence.Log = BugReportLog.Freeze(out evidence.LogTruncated);
		PlayerAccountInfo account = player != null
			? player.GetComponent<PlayerAccountInfo>() : null;
		// Looks up a previous log by the player's nickname, or by null when no account component
		// is found.
		evidence.Previous = BugReportLog.Previous(account != null
			? account.PlayerNickname : null, DateTime.UtcNow, out evidence.PreviousUtc);
		return evidence;
	}
	public void RequestOpen(string action) { RequestOpenFor(action, null); }
	public void RequestOpenFeedback(){RequestOpenFor("Daily vote / not happy",null,true);}
	/// <summary>
	/// Switches to the untargeted feedback draft unless it is already the current one, then opens
	/// at once with a fresh snapshot.
	/// </summary>
	public void OpenFeedback(PlayerGeneral player,BugReportScreenshot screenshot){if(_target!=null||!Feedback)SwitchDraft(null,true);_feedbackWanted=true;Open(player,Snapshot(player,screenshot),null);}
	/// <summary>
	/// Does nothing while the form is opening or shown, or when no current player is found.
	/// </summary>
	private void RequestOpenFor(string action, string target, bool feedback=false)
	{
		if (_opening || _shown) return;
		PlayerGeneral player = CurrentPlayer();
		if (player == null) return;
		TrackOwner(player);
		// Target names are compared case-insensitively, so "ABC" and "abc" share a draft. An
		// untargeted request also switches drafts when its feedback mode differs from the current
		// draft.
		if (!string.Equals(_target, target, StringComparison.OrdinalIgnoreCase) || (target == null && Feedback != feedback)) SwitchDraft(target, feedback);
		_feedbackWanted=feedback;
		// When an answer-capture issue is pending, a plain bug request runs the answer-capture
		// coroutine instead.
		if(_answerCaptureIssue!=0&&target==null&&!feedback){RememberSourceInput();_opening=true;StartCoroutine(CaptureAnswerThenOpen(player));return;}
		// A kept draft reopens with its stored screenshot and owner and takes no new capture. A
		// targeted draft is reused only after it has a request id.
		if (KeepDraft() && (target == null || _requestId != null))
		{
			RememberSourceInput();
			Open(player, new Evidence { Screenshot = _screenshot, Owner = _owner }, target);
			return;
		}
		// For a new report, the source action, time and visible screens are recorded before the
		// snapshot, which then reads CaptureUtc. Feedback skips the screenshot capture.
		_hasDraft=false;
		SourceAction = action;
		CaptureUtc = DateTime.UtcNow.ToString("O");
		SourceScreens = VisibleScreens();
		Evidence evidence=Snapshot(player,null);
		RememberSourceInput();
		_opening = true;
		StartCoroutine(feedback?OpenRoutine(evidence,target):CaptureThenOpen(evidence,target));
	}
	private bool KeepDraft()
	{
		// A draft is kept only if it exists and has not been sent, and it also needs a request id,
		// typed text, or a title when it targets someone. For example, an untargeted draft that
		// has only a title is discarded.
		return _hasDraft && !_sent && (_requestId != null || !string.IsNullOrEmpty(_text.value)
			|| _target != null && !string.IsNullOrEmpty(_title.value));
	}
}
