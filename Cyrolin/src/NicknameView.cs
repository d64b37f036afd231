/*
 * Runs a UI Toolkit nickname dialog whose state lives in the owner object. Each button, key or
 * text change calls an owner method and then Refresh, which reads the owner's flags again to show,
 * hide or enable each control. Refresh first lets the owner enforce its gate. When the dialog is
 * closed, it hides the overlay, clears the cached text and releases any held keyboard input.
 * Labels are rebuilt in RefreshText only when a cached value differs from the previous pass, so
 * repeated refreshes rewrite nothing that is unchanged.
 */
using System;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class NicknameView
{
    readonly ObjectHelper _owner;
    readonly VisualElement _overlay, _dialog;
    readonly TextField _input;
    readonly Button _save, _next, _close, _agree, _random;
    /// <summary>
    /// _shown records that first focus was placed for the current opening. _inputHeld pairs one
    /// HoldInput with one ReleaseInput.
    /// </summary>
    bool _shown, _inputHeld;
    /// <summary>
    /// Values cached from the last RefreshText pass. While _textReady is false, every label is
    /// rebuilt; Refresh clears it whenever the dialog is closed.
    /// </summary>
    bool _textReady, _textInitial, _textPending, _textFailed;
    int _textCredits;
    string _textInput, _textReply, _textLanguage;

    public NicknameView(ObjectHelper owner, VisualElement root)
    {
        _owner = owner;
        _overlay = root.Q("nickname-overlay");
        _dialog = root.Q("nickname-dialog");
        PanelWindowSizing.HeaderIdentity(_dialog.Q<Label>("nickname-title"), "AccountNickname");
        _input = root.Q<TextField>("nickname-input");
        _save = root.Q<Button>("nickname-save");
        _next = root.Q<Button>("nickname-next");
        _close = root.Q<Button>("nickname-close");
        _agree = root.Q<Button>("nickname-agree");
        _random = root.Q<Button>("nickname-random");
        foreach (var button in new[] { _save, _next, _close, _agree, _random })
            InventoryButtonFill.ApplySharedStyle(button);
        _save.AddToClassList("inventory-button-primary");
        _next.AddToClassList("inventory-button-primary");

        // Focus takes the key-binding hold. Focus loss and detach both release it, and the flag
        // check in ReleaseInput keeps the two from releasing twice.
        _input.RegisterCallback<FocusInEvent>(_ =>
        {
            _inputHeld = true;
            KeyBindManager.HoldInput(this);
        });
        _input.RegisterCallback<FocusOutEvent>(_ => ReleaseInput());
        _input.RegisterCallback<DetachFromPanelEvent>(_ => ReleaseInput());
        // ShowText writes the owner's text back with SetValueWithoutNotify, so the Refresh started
        // here does not fire this callback again.
        _input.RegisterValueChangedCallback(e =>
        {
            _owner.SetNicknameInput(e.newValue);
            Refresh();
        });
        // TrickleDown lets this handler see Enter before the field itself does. Only Return or
        // KeypadEnter with no Control, Shift, Alt or Command submits, so Shift+Enter does nothing
        // here.
        _input.RegisterCallback<KeyDownEvent>(e =>
        {
            if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                && (e.modifiers & (EventModifiers.Control | EventModifiers.Shift |
                                   EventModifiers.Alt | EventModifiers.Command)) == 0)
                Submit();
        }, TrickleDown.TrickleDown);
        _agree.clicked += () =>
        {
            _owner.AgreeNickname();
            Refresh();
            _input.Focus();
        };
        _random.clicked += () =>
        {
            // The field is disabled while a request is pending, before agreement, or while a
            // confirmation disables the dialog, and in those cases no name is generated.
            if (_input.enabledInHierarchy) _owner.GenerateName(4);
            Refresh();
        };
        _save.clicked += () =>
        {
            _owner.ConfirmNickname();
            Refresh();
        };
        _next.clicked += () =>
        {
            _owner.NextNickname();
            Refresh();
        };
        _close.clicked += Close;
        // Escape closes the dialog only when MenuEscape grants it to this popup layer; the event
        // is then stopped so no other handler also reacts to it.
        _overlay.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == KeyCode.Escape
                && MenuEscape.TryTakeEscape(this, EscapeLayer.Popup))
            {
                Close();
                e.StopImmediatePropagation();
                e.PreventDefault();
            }
        });
    }

    /// <summary>
    /// Can be called repeatedly; only the first call after a hold reaches KeyBindManager.
    /// </summary>
    public void ReleaseInput()
    {
        if (!_inputHeld) return;
        _inputHeld = false;
        KeyBindManager.ReleaseInput(this, true);
    }

    /// <summary>
    /// Enter is ignored while a request is pending, and before agreement it acts as I Agree. In the
    /// initial flow without an active gate it is ignored, matching the hidden Save button.
    /// Otherwise it saves only when the owner allows.
    /// </summary>
    void Submit()
    {
        if (_owner.NicknameRequestPending) return;
        if (!_owner.NicknameAgreed)
        {
            _owner.AgreeNickname();
            Refresh();
            _input.Focus();
            return;
        }
        if (_owner.NicknameInitial && !_owner.NicknameGateActive) return;
        if (!_owner.CanSaveNickname) return;
        _owner.ConfirmNickname();
        Refresh();
    }

    void Close()
    {
        _owner.CloseNickname();
        Refresh();
    }

    /// <summary>
    /// For example, scale 0.5 with a TextFactor of 1 gives text max(20, 32) = 32, and scale 1 gives
    /// the floor of 20. On a non-phone device, touch height at scale 0.5 is max(64, 96) = 96.
    /// </summary>
    public void SetViewport(float scale)
    {
        var text = Mathf.Max(20f, 16f / (scale * UiScale.TextFactor));
        var touch = Mathf.Max(64f, UiScale.Phone ? UiScale.TouchFloor(scale) : 48f / scale);
        foreach (var label in _dialog.Query<Label>().ToList()) MenuTextStyles.SetFontSize(label, text);
        // The title is also a dialog Label, so this overrides the size set in the loop above.
        MenuTextStyles.SetFontSize(_dialog.Q<Label>("nickname-title"), Mathf.Max(28f, 20f / (scale * UiScale.TextFactor)));
        MenuTextStyles.SetFontSize(_input, text);
        var inputText = _input.Q(null, "unity-text-field__input");
        MenuTextStyles.SetFontSize(inputText, text);
        foreach (var button in _dialog.Query<Button>().ToList())
        {
            VisualElement target = button;
            target.style.minHeight = touch;
            MenuTextStyles.SetFontSize(target, text);
        }
        _input.style.minHeight = touch;
    }

    public void Refresh()
    {
        // The gate is enforced before NicknameOpen and the other flags are read, so everything
        // below sees its result.
        _owner.EnforceNicknameGate();
        var open = _owner.NicknameOpen;
        SharedPopupController.SetDisplay(_overlay, open);
        if (!open)
        {
            _shown = false;
            _textReady = false;
            ReleaseInput();
            return;
        }
        var pending = _owner.NicknameRequestPending;
        var required = !_owner.NicknameAgreed;
        var confirming = _owner.NicknameConfirmationOpen;
        var initial = _owner.NicknameInitial;
        // Disabling the dialog during a confirmation also makes enabledInHierarchy false for every
        // child, which the focus and Randomize checks depend on.
        _dialog.SetEnabled(!confirming);
        ShowText(_input, _owner.NicknameInput);
        _input.SetEnabled(!pending && !required);
        _save.SetEnabled(_owner.CanSaveNickname);
        // Save is hidden in the initial flow unless the gate is active. In that flow Next is shown
        // and Close is hidden; outside it, the reverse.
        _save.style.display = initial && !_owner.NicknameGateActive
            ? DisplayStyle.None : DisplayStyle.Flex;
        _next.style.display = initial ? DisplayStyle.Flex : DisplayStyle.None;
        _next.SetEnabled(!pending && !_owner.NicknameGateActive);
        _close.style.display = initial ? DisplayStyle.None : DisplayStyle.Flex;
        _close.SetEnabled(!pending);
        _random.SetEnabled(!pending && !required);
        _agree.style.display = required ? DisplayStyle.Flex : DisplayStyle.None;
        _agree.SetEnabled(!pending);
        // On the first refresh after opening, focus goes to the field if it is usable, otherwise
        // to the agree button.
        if (!_shown)
        {
            _shown = true;
            if (_input.enabledInHierarchy) _input.Focus();
            else if (_agree.enabledInHierarchy) _agree.Focus();
        }
        RefreshText(initial, pending);
    }

    void RefreshText(bool initial, bool pending)
    {
        var credits = _owner.NicknameCredits;
        var input = _input.value;
        var reply = _owner.NicknameReply;
        var language = LocalizationManager.Language;
        var failed = _owner.NicknameRequestFailed;
        // The first pass or a language change rebuilds the title, captions, credits and status.
        // For example, credits going from 2 to 1 rewrites only the credits label and the status.
        var languageChanged = !_textReady || language != _textLanguage;
        var titleChanged = languageChanged || initial != _textInitial;
        var creditsChanged = languageChanged || credits != _textCredits;
        var statusChanged = titleChanged || creditsChanged
                            || input != _textInput || reply != _textReply
                            || pending != _textPending || failed != _textFailed;
        _textInitial = initial;
        _textPending = pending;
        _textFailed = failed;
        _textCredits = credits;
        _textInput = input;
        _textReply = reply;
        _textLanguage = language;
        if (titleChanged)
            SetLabel("nickname-title", L(initial ? "ui.autogen.SettingyourNickname" : "ui.autogen.PlayerNameChange", "Nickname"));
        if (languageChanged) RefreshCaptions();
        if (creditsChanged)
            SetLabel("nickname-credits", L("ui.autogen.Availablenicknamecha", "Available nickname changes:")
                + " " + credits);
        if (statusChanged) RefreshStatus();
        _textReady = true;
    }

    void RefreshCaptions()
    {
        _input.textEdition.placeholder = L("ui.autogen.TypedesiredNickname", "Type desired Nickname");
        SetLabel("nickname-rules", L("ui.nickname.rules",
            "Use 3–12 letters A–Z or digits 0–9. Start with a letter. Do not use a reserved name."));
        _save.text = L("ui.autogen.Save", "Save");
        _next.text = L("ui.next", "Next");
        _close.text = L("ui.autogen.Cancel", "Cancel");
        _agree.text = L("ui.autogen.IAgree", "I Agree");
        _random.text = L("ui.autogen.Randomize", "Randomize");
    }

    void RefreshStatus()
    {
        var reply = FrontDoorSource.Clean(_textReply);
        var valid = ObjectHelper.IsValidNickname(_textInput);
        // Priority: the waiting text, then the cleaned server reply, then a format hint for
        // non-empty invalid input, then the no-credits notice outside the initial flow, else
        // empty.
        var status = _textPending
            ? L("ui.difficulty.status.waiting", "Waiting for server...")
            : !string.IsNullOrEmpty(reply)
                ? reply
                : !string.IsNullOrEmpty(_textInput) && !valid
                    ? L("ui.nickname.invalid",
                        "Use 3–12 letters A–Z or digits 0–9. Start with a letter.")
                    : _textCredits <= 0 && !_textInitial
                        ? L("ui.nickname.no_credit", "No nickname changes available.")
                        : "";
        SetLabel("nickname-status", status);
        // The error style applies to a non-empty status while not pending, when the status is
        // either a local message with no reply or a reply from a failed request.
        _dialog.Q("nickname-status").EnableInClassList("nickname-status-error", !_textPending
            && !string.IsNullOrEmpty(status) && (string.IsNullOrEmpty(reply) || _textFailed));
    }

    void SetLabel(string name, string text) => _dialog.Q<Label>(name).text = text;

    static string L(string key, string fallback) => FrontDoorSource.L(key, fallback);

    /// <summary>
    /// Null is shown as empty. Unchanged text returns early, so the caret is not moved while the
    /// user types. Otherwise the caret is put at the end and the on-screen keyboard, if present, is
    /// given the same text and caret.
    /// </summary>
    public static void ShowText(TextField field, string text)
    {
        text ??= "";
        if (field.value == text) return;
        field.SetValueWithoutNotify(text);
        var end = field.value.Length;
        field.SelectRange(end, end);
        var control = field.textEdition.touchScreenKeyboard;
        if (control == null) return;
        control.text = field.value;
        control.selection = new RangeInt(end, 0);
    }
}
