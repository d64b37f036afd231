/*
 * Builds and runs the settings screen: the constructor finds the named elements under "settings",
 * makes one tab button per category this device offers, and subscribes to key binding, nameplate
 * and feature-state events. Every dialog shares one overlay. ShowDialog clears the overlay's body
 * and actions and disables the page and tabs, and Dismiss undoes that. Option pickers are placed
 * next to the control that opened them by PlacePicker, which runs after layout. Resetting and
 * importing settings go through a shared confirmation popup before storage changes, and each then
 * calls Refresh. The quick access helpers filter GameMenuCatalog entries into per-side lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class SettingsView : IDisposable
{
	public SettingsView(VisualElement document, SettingsSource bindings, bool isPhone, Action onClose, Action onLayout)
	{
		source = bindings;
		phone = isPhone;
		close = onClose;
		beginLayout = onLayout;
		var platform = Application.platform;
		// windowsPc holds only on a non-phone Windows player; it decides both whether the "pc" tab
		// is built and whether Select accepts "pc".
		windowsPc = !phone && platform == RuntimePlatform.WindowsPlayer;
		Root = document.Q("settings");
		window = Root.Q("settings-window");
		page = Root.Q("settings-page");
		tabs = Root.Q("settings-tabs");
		overlay = Root.Q("settings-overlay");
		dialogBody = Root.Q("settings-dialog-body");
		dialogActions = Root.Q("settings-dialog-actions");
		localization = new(Root, FitQuickAccessStates);
		localization.Bind(Root.Q<Label>(null, "settings-title"), "ui.game_menu.Configurations.name", "Settings");
		Root.AddToClassList("ll-safe-area");
		Root.pickingMode = PickingMode.Ignore;
		Root.AddToClassList("settings-pc");
		// The close button calls onClose directly, while the dismiss button goes through Dismiss,
		// which may return false at the root without closing anything.
		Root.Q<Button>("settings-close").clicked += close;
		Root.Q<Button>("settings-dismiss").clicked += () => Dismiss();
		// Reopening the picker reuses its element, so it is repositioned for each dialog.
		Root.Q("settings-dialog").RegisterCallback<GeometryChangedEvent>(_ => PlacePicker());
		// The overlay's top edge is positioned just below the header.
		var header = Root.Q("settings-header");
		// With a header ending at 60 and a window top border of 2, the overlay top becomes 58.
		header.RegisterCallback<GeometryChangedEvent>(_ => overlay.style.top = header.layout.yMax - window.resolvedStyle.borderTopWidth);
		// ids and labels are parallel arrays, so a tab added to one must be added to the other at
		// the same index.
		var ids = new[] { "gameplay", "account", "combat", "audio", "display", "controls", "hud", "keyboard", "nameplates", "pc" };
		var labels = new[] { "Gameplay", "Account", "Combat", "Audio", "Display", "Controls", "HUD", "Keyboard", "Nameplates", "PC" };
		for (var i = 0; i < ids.Length; i++)
		{
			var id = ids[i];
			// A phone drops "keyboard", anything but a Windows PC drops "pc", and a non-phone
			// drops "controls", so no device gets all ten tabs.
			if (phone && id == "keyboard")
				continue;
			if (id == "pc" && !windowsPc)
				continue;
			if (!phone && id == "controls")
				continue;
			// The lambda captures the per-iteration local id rather than i, so each button selects
			// its own category.
			var button = MakeButton(labels[i], "tab-" + id, () => Select(id));
			button.AddToClassList("settings-tab");
			tabs.Add(button);
			tabButtons[id] = button;
			tabCaptions[id] = labels[i];
			tabOrder.Add(button);
		}
		// A phone pages through the tabs.
		if (phone)
		{
			// Each paging button steps tabPage by one and then calls ApplyTabPages to show the new
			// page.
			tabsPrevious = MakeButton("Previous", "tabs-previous", () => { tabPage--; ApplyTabPages(); });
			tabsNext = MakeButton("Next", "tabs-next", () => { tabPage++; ApplyTabPages(); });
			tabsPrevious.AddToClassList("settings-tab");
			tabsNext.AddToClassList("settings-tab");
			// Previous is inserted at index 0 so it sits before the first tab, and Next is added
			// after the last.
			tabs.Insert(0, tabsPrevious);
			tabs.Add(tabsNext);
		}
		// Notch insets reach the tab strip only after the first layout pass, which is also
		// when a window resize lands. Revalidated then, never on a timer.
		tabs.RegisterCallback<GeometryChangedEvent>(_ => ApplyTabColumns(false));
		// ApplyPresentation runs on the root's scheduler every 16 ms, roughly once per frame at 60
		// fps.
		presentation = Root.schedule.Execute(ApplyPresentation).Every(16);
		// On a phone no key binding manager is used, so the two subscriptions below are skipped.
		movementKeys = phone ? null : KeyBindManager.Instance;
		if (movementKeys != null)
		{
			movementKeys.OnKeybindChanged += MovementBindingChanged;
			movementKeys.OnBindingsReset += RefreshMovementLabel;
		}
		BindKeyInput();
		NameplatePrefs.Changed += NameplateChanged;
		FeatureStateReader.Changed += FeatureStateChanged;
		Refresh();
	}

	/// <summary>
	/// Both DPI fields start at -1, a value no real display reports.
	/// </summary>
	float captureDpi = -1f, closeDpi = -1f, tabWidth = 210f;
	int tabColumns = 1;
	float touchHeight = 52f;
	float languageTouchHeight = MenuLanguageControl.TargetSize(1f);
	float panelScale = 1f;
	readonly Dictionary<string, Button> keyButtons = new();
	Button[] shortcutButtons = Array.Empty<Button>();
	Button[] minimapButtons = Array.Empty<Button>();
	/// <summary>
	/// Starts true, and ShowDialog sets it again each time the dialog contents are rebuilt.
	/// </summary>
	bool presentationChildrenDirty = true;
	string[] quickAccessLeftCatalog = Array.Empty<string>();
	string[] quickAccessRightCatalog = Array.Empty<string>();
	readonly Dictionary<string, string> tabCaptions = new();
	readonly Dictionary<string, Button> tabButtons = new();
	readonly List<Button> tabOrder = new();
	/// <summary>
	/// Starts at "gameplay", the same value Select falls back to for a tab this device does not
	/// offer.
	/// </summary>
	string category = "gameplay";
	float quickAccessScale = 1f;
	bool tabPageFollowsSelection = true;

	/// <summary>Closes the current settings panel layer. False at the menu root, so Escape moves up one panel
	/// per press down to the game menu.</summary>
	public bool Dismiss()
	{
		// With no dialog open, Escape first closes the quick access panel; only when that is
		// closed too does it return false.
		if (!modal)
		{
			if (!quickAccessOpen)
				return false;
			CloseQuickAccess();
			return true;
		}
		modal = false;
		pickerOpen = false;
		overlay.style.display = DisplayStyle.None;
		page.SetEnabled(true);
		tabs.SetEnabled(true);
		Root.RemoveFromClassList("settings-modal-open");
		// A key capture in progress ends together with the dialog.
		CancelKeyCapture();
		return true;
	}

	void ShowDialog(string title)
	{
		// The dialog element is reused, and PlacePicker may have left it absolutely positioned, so
		// its position is reset here; ShowChoices sets pickerOpen back to true after this call.
		pickerOpen = false;
		presentationChildrenDirty = true;
		Root.Q("settings-dialog").style.position = Position.Relative;
		Root.Q("settings-dialog").style.left = StyleKeyword.Auto;
		Root.Q("settings-dialog").style.top = StyleKeyword.Auto;
		CancelKeyCapture();
		modal = true;
		overlay.style.display = DisplayStyle.Flex;
		Root.AddToClassList("settings-modal-open");
		BindOwned(Root.Q<Label>("settings-dialog-title"), title);
		// Bindings on the old body and action elements are dropped before those elements are
		// cleared.
		localization.Unbind(dialogBody); localization.Unbind(dialogActions);
		dialogBody.Clear();
		dialogActions.Clear();
		dialogActions.style.display = DisplayStyle.Flex;
		// Page and tabs stay disabled while the dialog is open, and Dismiss re-enables them.
		page.SetEnabled(false);
		tabs.SetEnabled(false);
	}

	void ShowShareLayout()
	{
		// Without a HUD source no dialog opens at all.
		if (source.Hud == null)
			return;
		ShowDialog("Share layout");
		var input = new TextField { name = "hud-layout-input", multiline = true };
		input.AddToClassList("settings-json");
		input.SetValueWithoutNotify(source.Hud.ExportLayout());
		dialogBody.Add(input);
		var feedback = new Label { name = "hud-layout-feedback" };
		feedback.AddToClassList("settings-layout-feedback");
		dialogBody.Add(feedback);
		// The bound label reads these two captured locals: a non-null key is translated through
		// SettingsCopy.Text, otherwise the fallback text is shown as written.
		string feedbackKey = null, feedbackFallback = "";
		localization.Bind(feedback, () => feedbackKey == null ? feedbackFallback : SettingsCopy.Text(feedbackKey));
		dialogActions.Add(MakeButton("Copy", "hud-layout-copy", () =>
		{
			try
			{
				GUIUtility.systemCopyBuffer = input.value;
				// Only the success path uses a key; each failure path clears the key and writes
				// fallback text.
				feedbackKey = "Copied. Send the text from the author's device.";
			}
			// Some platforms forbid reading the system buffer at all.
			catch (Exception exception)
			{
				Debug.LogWarning($"[WARNING][SettingsView][ShowShareLayout] The layout was filled in but could not be copied: {exception.Message}");
				feedbackKey = null;
				feedbackFallback = "Select the text above and copy it by hand.";
			}
		}));
		dialogActions.Add(MakeButton("Paste", "hud-layout-paste", () =>
		{
			try
			{
				input.SetValueWithoutNotify(GUIUtility.systemCopyBuffer);
				feedbackFallback = "Pasted. Check it before importing.";
			}
			catch (Exception exception)
			{
				Debug.LogWarning($"[WARNING][SettingsView][ShowShareLayout] The system buffer could not be read: {exception.Message}");
				feedbackFallback = "Select the text above and paste it by hand.";
			}
			finally
			{
				// The finally block clears the key on both branches, so the fallback written in
				// either one is what the label shows.
				feedbackKey = null;
			}
		}));
		dialogActions.Add(MakeButton("Import", "hud-layout-import", () =>
		{
			var value = input.value;
			// Only a layout that TryImportLayout accepts is saved through SaveAndRefresh.
			if (!source.Hud.TryImportLayout(value))
			{
				feedbackKey = null;
				feedbackFallback = "This layout is not valid.";
				return;
			}
			source.Hud.SaveAndRefresh();
			feedbackKey = null;
			feedbackFallback = "Layout imported.";
		}));
		// Runs once now, so the new dialog is processed without waiting for the scheduled 16 ms
		// run.
		ApplyPresentation();
	}

	/// <summary>Asks before putting every setting back to its default. Nothing changes until confirmed.</summary>
	void ShowResetAll()
	{
		// Show gets a factory for the content and ResetAll as the confirm action; when Show
		// returns false, nothing is reset.
		var shown = SharedPopupController.Show(source.Owner.ObjectHelper, () =>
			new SharedPopupController.Content
			{
				ConfirmFirst = true,
				Title = SettingsCopy.Text("Reset all settings?"),
				Message = SettingsCopy.Text("Every setting on this device goes back to its default value: display, sound, controls, HUD layout, keys, chat and nameplates. You stay signed in. Your heroes and items do not change.")
			}, ResetAll);
		if (!shown)
			Debug.LogWarning($"[WARNING][{nameof(SettingsView)}][{nameof(ShowResetAll)}] The shared popup is not available; no setting was reset.");
	}

	/// <summary>Puts every setting back to its default on this device.</summary>
	public void ResetAll()
	{
		ClientPreferences.ResetToDefaults(source.Owner);
		// The panel flag is cleared before Refresh so the refreshed screen starts with quick
		// access closed.
		quickAccessOpen = false;
		Refresh();
		Toast("All settings reset to defaults.");
	}

	/// <summary>Everything the settings screen changes, as one file. Saved wherever the file dialog goes.</summary>
	void ExportSettings()
	{
		var configurations = source.Owner;
		// Only Saved and Failed produce a toast; any other result passes silently.
		SettingsFileDialog.Save(configurations, SettingsFile.FileName(configurations),
			SettingsFile.Export(configurations), result =>
			{
				if (result == SettingsFileDialog.Result.Saved) Toast("Settings saved to a file.");
				else if (result == SettingsFileDialog.Result.Failed) Toast("The file was not saved.");
			});
	}

	/// <summary>Loads a settings file, reports what is wrong with it first, and changes nothing until the
	/// player confirms the plan.</summary>
	void ImportSettings()
	{
		// Cancelled does nothing, Failed reports an error, and any other result hands the text on
		// for review.
		SettingsFileDialog.Open(source.Owner, (result, text) =>
		{
			if (result == SettingsFileDialog.Result.Cancelled) return;
			if (result == SettingsFileDialog.Result.Failed) { Toast("The file could not be read. Nothing changed."); return; }
			ReviewSettingsFile(text);
		});
	}

	/// <summary>Checks the text of a settings file and asks before applying its changes.</summary>
	public void ReviewSettingsFile(string text)
	{
		// A read error or a plan with zero changes ends in a toast; only a plan with changes
		// reaches the popup, whose confirm calls ApplySettingsFile.
		var error = SettingsFile.Read(text, source.Owner, out var plan);
		if (error != SettingsFile.Error.Ok)
		{
			Toast(SettingsCopy.ImportError(error));
			return;
		}
		if (plan.Changes == 0)
		{
			Toast("These settings are already in use.");
			return;
		}
		var shown = SharedPopupController.Show(source.Owner.ObjectHelper, () =>
			new SharedPopupController.Content
			{
				ConfirmFirst = true,
				Title = SettingsCopy.Text("Import settings?"),
				Message = SettingsCopy.ImportSummary(plan)
			}, () => ApplySettingsFile(plan));
		if (!shown)
			Debug.LogWarning($"[WARNING][{nameof(SettingsView)}][{nameof(ReviewSettingsFile)}] The shared popup is not available; no setting was imported.");
	}

	/// <summary>Writes a reviewed file to storage and repaints. Here and only here, so a settings file is
	/// always something the player looked at first.</summary>
	public void ApplySettingsFile(SettingsFile.Plan plan)
	{
		SettingsFile.Apply(plan, source.Owner);
		// Same closing sequence as ResetAll: quick access closed, Refresh, then a toast.
		quickAccessOpen = false;
		Refresh();
		Toast("Settings imported.");
	}

	/// <summary>The destructive screen: it sends the request in the game and reports the date the server
	/// accepted; otherwise it hands over to the login service.</summary>
	void ShowAccountDeletion()
	{
		var objectHelper = source.Owner.ObjectHelper;
		// When deletion cannot be requested in the game, the browser opens the login server's
		// account page instead and no dialog is shown.
		if (!AccountDeletion.InGame(objectHelper))
		{
			Application.OpenURL(AccountDeletionUrl(objectHelper._endpoint_LoginServer));
			return;
		}
		ShowDialog("Delete account");
		// result stays null until the server answers, so the bound text shows the default notice
		// until then.
		string result = null;
		var text = new Label { name = "account-delete-text" };
		text.style.whiteSpace = WhiteSpace.Normal;
		dialogBody.Add(text);
		localization.Bind(text, () => result ?? SettingsCopy.Text("Your account and heroes are deleted after 30 days. Sign in again before then to cancel."));
		var input = new TextField { name = "account-delete-input", maxLength = 20 };
		dialogBody.Add(input);
		var hint = new Label { name = "account-delete-hint" };
		dialogBody.Add(hint);
		BindOwned(hint, "Type DELETE to confirm.");
		Button confirm = null;
		// sending blocks a second request while one is in flight; the click is also ignored unless
		// the confirmation word is typed.
		var sending = false;
		confirm = MakeButton("Delete account", "account-delete-confirm", () =>
		{
			if (sending || !IsAccountDeleteWord(input.value)) return;
			sending = true;
			confirm.SetEnabled(false);
			AccountDeletion.Send(objectHelper, false, date =>
			{
				// A null or empty date counts as a failure. On success the input, hint and button
				// are hidden; on failure the button comes back only if the word is still typed.
				var accepted = !string.IsNullOrEmpty(date);
				sending = false;
				result = accepted ? string.Format(SettingsCopy.Text("Your account is set for deletion on {0}. Sign in again before then to cancel."), date) : SettingsCopy.Text("The request failed. Try again.");
				confirm.SetEnabled(!accepted && IsAccountDeleteWord(input.value));
				if (accepted)
				{
					input.style.display = hint.style.display = confirm.style.display = DisplayStyle.None;
				}
				// Refresh makes the bound text re-read result.
				localization.Refresh();
			});
		});
		confirm.SetEnabled(IsAccountDeleteWord(input.value));
		// Typing never re-enables the button while a request is in flight.
		input.RegisterValueChangedCallback(_ => confirm.SetEnabled(!sending && IsAccountDeleteWord(input.value)));
		dialogActions.Add(MakeButton("Cancel", "account-delete-cancel", () => Dismiss()));
		dialogActions.Add(confirm);
		ApplyPresentation();
	}

	/// <summary>True only for the confirmation word; case and surrounding spaces do not matter.</summary>
	public static bool IsAccountDeleteWord(string value)
	{
		// " delete " becomes "DELETE" and passes; null becomes empty and fails.
		return (value ?? string.Empty).Trim().ToUpperInvariant() == "DELETE";
	}

	/// <summary>The page the current choice is on, so the controls that matter stay on screen when an option
	/// list is long.</summary>
	void ShowChoices(string title, Func<string>[] values, int selected, Action<int> choose, int pageIndex = -1)
	{
		// More than 10 options gives 7 columns and 28 per page, 5 to 10 gives 2 columns, and up to
		// 4 gives 1; both of those use 10 per page.
		var columns = values.Length > 10 ? 7 : values.Length > 4 ? 2 : 1;
		var pageSize = columns == 7 ? 28 : 10;
		if (pageIndex < 0)
			pageIndex = Math.Max(0, selected) / pageSize;
		ShowDialog(title);
		var grid = Element("settings-option-grid", dialogBody);
		grid.EnableInClassList("settings-window-size-options", pickerAnchor?.name == "window-size");
		pickerOpen = true;
		// Placement waits for a scheduled run because the dialog's size is only known after
		// layout; the dialog's geometry callback also calls PlacePicker.
		Root.schedule.Execute(PlacePicker);
		for (var i = pageIndex * pageSize; i < Math.Min(values.Length, (pageIndex + 1) * pageSize); i++)
		{
			var index = i;
			// A choice runs the callback, then Dismiss, then Refresh.
			var option = MakeButton("", "option-" + i, () => { choose(index); Dismiss(); Refresh(); });
			localization.Bind(option, values[i]);
			option.AddToClassList(columns == 7 ? "settings-option-number" : columns == 2 ? "settings-option-half" : "settings-option-full");
			if (pickerAnchor?.ClassListContains(DesktopDisplayControlClass) == true)
			{
				option.AddToClassList(DesktopDisplayControlClass);
				SizeDesktopDisplayControl(option);
			}
			if (pickerAnchor?.name == "language")
				MenuLanguageControl.DecorateChoice(option, source.Choices["language"].options[index], panelScale, source.Owner?.ObjectHelper);
			option.EnableInClassList("selected", selected == i);
			grid.Add(option);
		}
		// The actions row that ShowDialog made visible is hidden again when every option fits on
		// one page.
		dialogActions.style.display = values.Length > pageSize ? DisplayStyle.Flex : DisplayStyle.None;
		if (values.Length > pageSize)
		{
			var current = pageIndex;
			// Previous and Next rebuild the whole dialog through ShowChoices with an explicit page
			// index.
			var previous = MakeButton("Previous", "options-previous", () => ShowChoices(title, values, selected, choose, current - 1));
			var next = MakeButton("Next", "options-next", () => ShowChoices(title, values, selected, choose, current + 1));
			previous.SetEnabled(pageIndex > 0);
			next.SetEnabled((pageIndex + 1) * pageSize < values.Length);
			dialogActions.Add(previous);
			// 30 options at 28 per page gives "1 / 2".
			dialogActions.Add(new Label((pageIndex + 1) + " / " + Mathf.CeilToInt((float)values.Length / pageSize)));
			dialogActions.Add(next);
		}
		ApplyPresentation();
	}

	/// <summary>Places the option list below the clicked control, right edges aligned, and keeps it inside
	/// the overlay's padding.</summary>
	void PlacePicker()
	{
		// Nothing moves unless a picker dialog is open and its anchor is still attached to a
		// panel.
		if (!modal || !pickerOpen || pickerAnchor == null || pickerAnchor.panel == null)
			return;
		var dialog = Root.Q("settings-dialog");
		// clicked is the anchor's bottom-right corner in overlay coordinates.
		var clicked = overlay.WorldToLocal(pickerAnchor.worldBound.position + new Vector2(pickerAnchor.worldBound.width, pickerAnchor.worldBound.height));
		var border = overlay.resolvedStyle;
		var left = border.paddingLeft;
		var top = border.paddingTop;
		dialog.style.position = Position.Absolute;
		// Right-aligned and clamped inside the padding; Max keeps the upper bound from dropping
		// below the lower. With overlay width 800, padding 20, dialog width 300 and a corner at x
		// 900, the left edge 600 clamps to 480.
		dialog.style.left = Mathf.Clamp(clicked.x - dialog.layout.width, left, Mathf.Max(left, overlay.layout.width - dialog.layout.width - left));
		// The top edge sits at the anchor's bottom, clamped the same way with the top padding.
		dialog.style.top = Mathf.Clamp(clicked.y, top, Mathf.Max(top, overlay.layout.height - dialog.layout.height - top));
	}

	string QuickAccessState
	{
		get
		{
			return source.QuickAccess.Signature;
		}
	}

	string[] QuickAccessCatalog(bool left)
	{
		// Entries keep GameMenuCatalog's order, so both sides list items in the same sequence.
		return QuickAccessEntries(source.QuickAccessMenu, source.QuickAccess.Group(left));
	}

	static string[] QuickAccessEntries(GameMenuController menu, string[] selected)
	{
		return GameMenuCatalog.Entries
			.Where(entry => Offered(menu, entry.Item1, Array.IndexOf(selected, entry.Item1) >= 0))
			.Select(entry => entry.Item1)
			.ToArray();
	}

	static bool Offered(GameMenuController menu, string id, bool saved)
	{
		var helper = ObjectHelper.Current;
		// These two ids are withheld while minions are enabled, even when saved.
		if ((id == "OpenCosmetics" || id == "PetMenuMinimap") && helper != null && helper.MinionsEnabled)
			return false;
		// Otherwise a saved entry is always offered, and an unsaved one only when the menu shows
		// its destination; with a null menu only saved entries appear.
		return saved || menu != null && menu.ShowsDestination(id);
	}

	bool QuickAccessCatalogCurrent(string[] catalog, bool left)
	{
		var menu = source.QuickAccessMenu;
		var preferences = source.QuickAccess;
		var count = 0;
		foreach (var entry in GameMenuCatalog.Entries)
		{
			if (!Offered(menu, entry.Item1, preferences.LoadedInGroup(entry.Item1, left)))
				continue;
			// Walks the fresh list against the cached one and fails on the first mismatch or when
			// the cache runs out.
			if (count >= catalog.Length || catalog[count++] != entry.Item1)
				return false;
		}
		// This final check catches a cached catalog with extra trailing entries.
		return count == catalog.Length;
	}

	public UnityEngine.UIElements.VisualElement Root
	{
		get;
	}

	public string Category
	{
		get
		{
			return category;
		}
	}

	/// <summary>
	/// Escape is consumed during capture and during the frame recorded in capturedFrame; that field
	/// starts at -1, so no frame matches before it is set.
	/// </summary>
	public bool ConsumesEscape { get { return capturing != null || Time.frameCount == capturedFrame; } }
	int capturedFrame = -1;

	bool ReportTeachingOn
	{
		get
		{
			var helper = source.Owner.ObjectHelper;
			if (helper is null)
				return false;
			// A missing helper or PlayerGeneral reads as off.
			return helper.PlayerGeneral?.ReportTeachingOn == true;
		}
	}

	void FeatureStateChanged()
	{
		// Refreshes only while gameplay is shown and the tips row's shown state differs from the
		// current setting.
		if (category == "gameplay" && reportTipsRowShown != ReportTeachingOn)
			Refresh();
	}

	public static string AccountDeletionUrl(string loginServer)
	{
		// Trailing slashes are removed first, so the base address gets exactly one slash before
		// "account".
		return loginServer.TrimEnd('/') + "/account";
	}

	void GuestActions(VisualElement column)
	{
		var owner = source.Owner.ObjectHelper;
		var row = Element("settings-row-action", column);
		row.style.flexDirection = FlexDirection.Row;
		var save = MakeButton("", "guest-save-google", () => GuestAccount.SaveWithGoogle(owner, ShowSaveResult));
		localization.Bind(save, () => GuestAccount.SaveButton);
		save.AddToClassList("ll-btn-main");
		var leave = MakeButton("", "guest-leave", () => GuestAccount.ConfirmLeave(owner));
		localization.Bind(leave, () => GuestAccount.LeaveButton);
		leave.AddToClassList("ll-btn-delete");
		leave.style.marginLeft = 8f;
		foreach (var button in new[] { save, leave })
		{
			button.AddToClassList(TouchFloorClass);
			button.style.minHeight = UiScale.TouchFloor(panelScale);
			// flexGrow 1 with flexBasis 0 gives both buttons equal widths, whatever their label
			// lengths.
			button.style.flexGrow = 1f;
			button.style.flexBasis = 0f;
			button.style.whiteSpace = WhiteSpace.Normal;
			row.Add(button);
		}
	}

	void ShowSaveResult(string text)
	{
		// While the screen is visible, the result appears as a toast and the screen refreshes;
		// otherwise it appears in a popup with only a close button.
		if (Root?.panel != null && Root.resolvedStyle.display != DisplayStyle.None)
		{
			Toast(() => text);
			Refresh();
			return;
		}
		SharedPopupController.Show(source.Owner.ObjectHelper, () =>
			new SharedPopupController.Content
			{
				Title = GuestAccount.SaveTitle,
				Message = text,
				HideConfirm = true,
				Cancel = GuestAccount.Text("ui.frontdoor.close", "Close")
			}, null, null);
	}

	public void Select(string id)
	{
		quickAccessOpen = false;
		// Quick access and any open dialog close before switching, and a pending toast is hidden
		// with its timer cleared.
		Dismiss();
		Root.Q("settings-toast").style.display = DisplayStyle.None;
		toastUntil = 0f;
		// && binds tighter than ||, so "pc" off a Windows PC and "controls" off a phone both fall
		// back to "gameplay".
		category = id == "pc" && !windowsPc || id == "controls" && !phone ? "gameplay" : id;
		ShowSelectedTabPage();
		Refresh();
	}
}
