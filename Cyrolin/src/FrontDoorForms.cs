/*
 * Builds the UI Toolkit front-door screens: a sign-in screen in one of three layouts, plus a
 * registration screen. It wires each control to the login and registration state held by a
 * FrontDoorSource. Every builder appends a closure to a shared refresh list, and Refresh replays
 * that list so enabled state, field values and support placement follow the current state. Clear
 * bumps a revision counter and empties the list. Handlers compare the revision they captured at
 * build time with the current one, so controls left over from an earlier build ignore input. Call
 * Clear before rebuilding content, then Refresh after each state change.
 */
using System;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class FrontDoorForms
{
    /// <summary>
    /// Describes a button to build: Id becomes the element name, Title is the copy key for its
    /// localized tooltip, and Primary adds the primary styling classes.
    /// </summary>
    public readonly struct Entry
    {
        public readonly string Id;
        public readonly string Title;
        public readonly bool Primary;
        public Entry(string id, string title, bool primary = false) { Id = id; Title = title; Primary = primary; }
    }
    private readonly FrontDoorSource source;
    private readonly LocalizedVisualTree localization;
    /// <summary>
    /// Sync closures registered by every builder. Refresh runs them in registration order, and
    /// Clear drops them when the content is rebuilt.
    /// </summary>
    private readonly List<Action> refresh = new List<Action>();
    /// <summary>
    /// Incremented by Clear. Each field and link captures this value when it is built and acts only
    /// while the two still match.
    /// </summary>
    private int revision;
    public const string AccountSwitchClass = "entry-account-switch";

    public FrontDoorForms(FrontDoorSource value, LocalizedVisualTree scope) { source = value; localization = scope; }
    /// <summary>
    /// Call this before rebuilding the screen. Otherwise refresh keeps closures for removed
    /// elements, and old handlers would still see a matching revision.
    /// </summary>
    public void Clear() { revision++; refresh.Clear(); }
    public void Refresh() { foreach (Action action in refresh) action(); }
    /// <summary>
    /// Creates a child element, attaches it to the parent and returns it. The css argument is split
    /// on single spaces into classes, so "entry-actions entry-links" yields two classes.
    /// </summary>
    public static VisualElement Box(VisualElement parent, string css, string name = null)
    {
        VisualElement element = new VisualElement { name = name };
        foreach (string cls in css.Split(' '))
        {
            element.AddToClassList(cls);
        }
        parent.Add(element);
        return element;
    }
    /// <summary>
    /// Works like Box but creates a Label with the given text. It always adds "entry-label" before
    /// the space-separated classes from css.
    /// </summary>
    public static Label Label(VisualElement parent, string text, string css, string name = null)
    {
        Label label = new Label(text) { name = name };
        label.AddToClassList("entry-label");
        foreach (string cls in css.Split(' '))
        {
            label.AddToClassList(cls);
        }
        parent.Add(label);
        return label;
    }
    /// <summary>
    /// Builds a UI Toolkit button that stands in for a legacy uGUI button. A click is forwarded to
    /// that button through FrontDoorSource.Invoke, and the same button acts as the gate that
    /// decides whether the new one is allowed.
    /// </summary>
    public Button Action(VisualElement parent, string id, string title, UnityEngine.UI.Button original, bool primary = false)
    {
        return Command(parent, new Entry(id, title, primary), () => FrontDoorSource.Invoke(original), original);
    }
    public Button Command(VisualElement parent, Entry entry, Action run, UnityEngine.UI.Button gate)
    {
        // The gate is checked again at click time because the enabled state is only updated when
        // Refresh runs.
        Button button = new Button(() => { if (FrontDoorSource.Allowed(gate)) { run(); } }) { name = entry.Id };
        localization.Bind(button, () => button.tooltip = FrontDoorCopy.Text(entry.Title));
        button.AddToClassList("entry-button"); if (entry.Primary) { button.AddToClassList("entry-primary"); }
        parent.Add(button); Decorate(button, entry.Primary);
        refresh.Add(() => button.SetEnabled(FrontDoorSource.Allowed(gate)));
        return button;
    }
    /// <summary>
    /// Same as Command, but permission comes from a caller-supplied predicate instead of a legacy
    /// button. That predicate is evaluated both on click and on every Refresh.
    /// </summary>
    public Button Direct(VisualElement parent, Entry entry, Action run, Func<bool> allowed)
    {
        Button button = new Button(() => { if (allowed()) { run(); } }) { name = entry.Id };
        localization.Bind(button, () => button.tooltip = FrontDoorCopy.Text(entry.Title));
        button.AddToClassList("entry-button"); if (entry.Primary) { button.AddToClassList("entry-primary"); }
        parent.Add(button); Decorate(button, entry.Primary);
        refresh.Add(() => button.SetEnabled(allowed()));
        return button;
    }
    /// <summary>
    /// Adds the shared button skin classes. Quiet later removes them to turn a button into a text
    /// link, and Loud adds them back.
    /// </summary>
    public static void Decorate(Button button, bool primary = false)
    {
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        if (primary) { button.AddToClassList("ll-btn-main"); }
    }
    /// <summary>
    /// Builds a labelled text input for the sign-in form. It reads its initial value through read
    /// and pushes user edits through write, and Refresh pulls the state back into the field.
    /// </summary>
    private void LoginField(VisualElement parent, string id, string title, Func<string> read, Action<string> write, bool secret = false, bool first = false, Action submit = null)
    {
        VisualElement group = Box(parent, "entry-field");
        if (first) { group.AddToClassList("entry-field-first"); }
        Label label = Label(group, "", "entry-field-label");
        TextField input = new TextField { name = id, isPasswordField = secret }; input.AddToClassList("entry-input");
        // The placeholder and the upper-cased label come from the same localized title. For
        // example, "Password" gives the placeholder "Password" and the label "PASSWORD".
        localization.Bind(label, () => { input.textEdition.placeholder = FrontDoorCopy.Text(title); return FrontDoorCopy.Text(title).ToUpperInvariant(); });
        input.SetValueWithoutNotify(read());
        group.Add(input);
        int fieldRevision = revision;
        // The handler only accepts changes raised by this input itself. It also drops edits from a
        // stale build, and edits made while the form does not allow action.
        input.RegisterValueChangedCallback(evt => { if (evt.target == input && fieldRevision == revision && source.Form.CanAct(source.Owner)) { write(evt.newValue); } });
        if (submit != null)
        {
            // Registered in the trickle-down phase, so Return and keypad Enter reach this handler
            // before the field's own key handling. Submission uses the same revision and CanAct
            // checks as edits.
            input.RegisterCallback<KeyDownEvent>(evt => { if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) { if (fieldRevision == revision && source.Form.CanAct(source.Owner)) { submit(); } } }, TrickleDown.TrickleDown);
        }
        // The value is rewritten only when it differs from the state, so a refresh does not
        // overwrite text that already matches. The "entry-input-empty" class tracks whether the
        // field is blank.
        refresh.Add(() => { input.SetEnabled(source.Form.CanAct(source.Owner)); if (input.value != read()) { input.SetValueWithoutNotify(read()); } input.EnableInClassList("entry-input-empty", string.IsNullOrEmpty(input.value)); });
    }
    private Button LoginAction(VisualElement parent, string id, string title, Action run, bool primary = false)
    {
        Button button = new Button(() => { if (source.Form.CanAct(source.Owner)) { run(); } }) { name = id };
        localization.Bind(button, () => button.tooltip = FrontDoorCopy.Text(title));
        button.AddToClassList("entry-button"); if (primary) { button.AddToClassList("entry-primary"); }
        parent.Add(button); Decorate(button, primary);
        refresh.Add(() => button.SetEnabled(source.Form.CanAct(source.Owner)));
        return button;
    }
    /// <summary>
    /// Builds the Google sign-in button with an icon and a caption. A click goes straight to the
    /// owner's Google login, guarded by CanAct.
    /// </summary>
    private Button GoogleAction(VisualElement parent)
    {
        Button button = new Button(() => { if (source.Form.CanAct(source.Owner)) { source.Owner.LoginCenterGoogle.G_login(); } }) { name = "google-login" };
        button.AddToClassList("entry-google-button"); button.AddToClassList("entry-google-main");
        parent.Add(button); Decorate(button);
        refresh.Add(() => button.SetEnabled(source.Form.CanAct(source.Owner)));
        Image mark = new Image { name = "google-mark", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
        mark.AddToClassList("entry-google-mark");
        // Prefers the global resource database and falls back to the owner's own one. If neither
        // exists, the icon gets no sprite.
        list_of_resourcesDB resources = list_of_resourcesDB.instance != null ? list_of_resourcesDB.instance : source.Owner.list_of_resourcesDB;
        mark.sprite = resources != null ? resources.getCachedSpriteFromUi2Atlas("google_g") : null;
        Label caption = new Label { name = "google-caption", pickingMode = PickingMode.Ignore };
        caption.AddToClassList("entry-google-caption");
        button.Add(mark);
        button.Add(caption);
        localization.Bind(caption, () => { button.tooltip = FrontDoorCopy.Text("Continue with Google"); return FrontDoorCopy.Text("Continue with Google"); });
        return button;
    }
    /// <summary>
    /// Adds the guest button and marks its container as a guest pair. It returns the button so the
    /// caller can style it further.
    /// </summary>
    private Button GuestAction(VisualElement parent)
    {
        parent.AddToClassList("entry-guest-pair");
        ObjectHelper owner = source.Owner;
        Button button = LoginAction(parent, "guest-login", "", () =>
        {
            // When the start gate refuses, a message is written into the login form and no guest
            // login is attempted.
            if (!FrontDoorStartGate.Pass())
            {
                owner.LoginForm.Write(() => FrontDoorCopy.Text("Read news  →")); return;
            }
            // The confirmation callback checks GuestOffered and CanAct again, because the form
            // state may change while the confirmation is open.
            GuestAccount.ConfirmPlay(owner, () => { if (source.Form.GuestOffered && source.Form.CanAct(owner)) { owner.GuestLoginAttempt(); } });
        });
        button.AddToClassList("entry-guest-button");
        localization.Bind(button, () => button.tooltip = GuestAccount.PlayAsGuest);
        return button;
    }
    /// <summary>
    /// Replaces the button's click handler, including the one FormLink installed. Switching away
    /// from a guest session then first asks for confirmation, and only after that sets OtherAccount
    /// and refreshes.
    /// </summary>
    private void GuardGuestSession(Button other)
    {
        ObjectHelper owner = source.Owner;
        other.clickable = new Clickable(() =>
        {
            if (!source.Form.CanAct(owner)) { return; }
            GuestAccount.ConfirmOtherAccount(owner, () => { source.Form.OtherAccount = true; Refresh(); });
        });
    }
    /// <summary>
    /// Fills the localized "continue as" template with the account name. With the fallback template
    /// and account "player1", the result is "Continue as player1".
    /// </summary>
    public static string ContinueCaption(string account)
    {
        string template = ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.continue.as", "Continue as {0}");
        return string.Format(template, account);
    }
    /// <summary>
    /// Builds a revision-guarded text link that runs its action and then calls Refresh, so the
    /// changed state reaches every control. The first link added to a container gets "entry-first",
    /// because childCount is 1 just after it is added.
    /// </summary>
    private Button FormLink(VisualElement parent, string id, string title, Action run)
    {
        int formRevision = revision;
        Button button = Direct(parent, new Entry(id, title), () => { if (formRevision == revision) { run(); Refresh(); } }, () => source.Form.CanAct(source.Owner));
        Quiet(button);
        if (parent.childCount == 1) { button.AddToClassList("entry-first"); }
        return button;
    }
    private VisualElement Links(VisualElement content)
    {
        VisualElement links = Box(content, "entry-actions");
        links.AddToClassList("entry-links");
        return links;
    }
    /// <summary>
    /// Builds the support link. Permission and revision are checked at click time, as in the other
    /// links.
    /// </summary>
    private Button SupportLink(VisualElement links, string id = "account-support")
    {
        int formRevision = revision;
        Button support = new Button(() =>
        {
            if (formRevision != revision || !source.Form.CanAct(source.Owner)) { return; }
            // Opens the link through an ancestor links component when there is one, with inactive
            // ancestors included. Otherwise it opens the link through Application.OpenURL.
            AOOlinksOfIntereset linksOfInterest = source.Owner.GetComponentInParent<AOOlinksOfIntereset>(true);
            if (linksOfInterest != null) { linksOfInterest.openURL("https://discord.gg/example"); }
            else { Application.OpenURL("https://discord.gg/example"); }
        }) { name = id };
        support.AddToClassList("entry-button"); Quiet(support);
        DiscordLinkButton.Decorate(support, list_of_resourcesDB.instance ?? source.Owner.list_of_resourcesDB);
        links.Add(support);
        Label caption = DiscordLinkButton.Caption(support, "");
        localization.Bind(caption, () => support.tooltip = FrontDoorCopy.Text("Discord support"));
        refresh.Add(() => support.SetEnabled(source.Form.CanAct(source.Owner)));
        return support;
    }
    /// <summary>
    /// Builds the contact-support button. The parent may be null, in which case the button stays
    /// detached until PlaceContactSupport or a caller inserts it.
    /// </summary>
    private Button ContactSupportAction(VisualElement parent, string id = "contact-support", bool primary = false)
    {
        int formRevision = revision;
        Button button = new Button(() =>
        {
            if (formRevision != revision || !source.Form.CanContactSupport(source.Owner)) { return; }
            FrontDoorLoginState form = source.Form;
            // Uses the form's dedicated refusal text when there is one, and the cleaned general
            // form text when there is not.
            string refusal = string.IsNullOrEmpty(form.SupportRefusalText)
                ? FrontDoorSource.Clean(form.Text)
                : form.SupportRefusalText;
            SupportContact.StartSupportFlow(source.Owner, form.SupportReasonCode, form.SupportRefusalCode, refusal);
        }) { name = id };
        localization.Bind(button, () => button.tooltip = SupportContact.ButtonLabel());
        button.AddToClassList("entry-button");
        button.AddToClassList("entry-contact-support");
        if (primary) { button.AddToClassList("entry-primary"); }
        parent?.Add(button);
        Decorate(button, primary);
        refresh.Add(() => button.SetEnabled(source.Form.CanContactSupport(source.Owner)));
        return button;
    }
    /// <summary>
    /// Builds the sign-in screen. It picks one of three layouts in this order: a saved account, the
    /// Google and guest choice while email is closed, and otherwise the email and password form.
    /// The first two layouts return early.
    /// </summary>
    public void Login(VisualElement content, bool phone = false)
    {
        FrontDoorLoginState form = source.Form;
        OwnedLabel(content, "Sign in", "entry-title entry-heading");
        if (!phone)
        {
            OwnedLabel(content, "Welcome back, adventurer.", "entry-lead");
        }
        if (form.KnownAccount)
        {
            // The caption is recomputed on each use, so the tooltip follows whether the saved
            // session is a guest session or a named account.
            Func<string> caption = () => source.Form.GuestMethod ? GuestAccount.ContinueAsGuest : ContinueCaption(source.Form.Account);
            Button resume = Direct(Box(content, "entry-actions entry-resume-action entry-saved-account-action"), new Entry("continue-saved", caption(), true), () => source.Owner.ContinueSavedSession(), () => source.Form.CanAct(source.Owner));
            // Rich text is turned off, so markup inside an account name is shown as literal text.
            resume.enableRichText = false;
            localization.Bind(resume, () => resume.tooltip = caption());
            // Adds an empty label named entry-status below the actions. Each layout adds one.
            Label(content, "", "entry-status", "entry-status");
            VisualElement savedLinks = Links(content);
            Button switchAccount = FormLink(savedLinks, "use-another", "Use another account", () => source.Form.OtherAccount = true);
            Loud(switchAccount);
            // For a guest session, switching account goes through GuardGuestSession's confirmation
            // instead of setting OtherAccount directly.
            if (form.GuestMethod) { GuardGuestSession(switchAccount); }
            if (form.ContactSupportVisible)
            {
                savedLinks.AddToClassList("entry-links-stacked");
                ContactSupportAction(savedLinks);
            }
            return;
        }
        if (!form.EmailOpen)
        {
            // Reads the legacy support-page state once, when this layout is built. It decides the
            // pairing of Google with support and where contact support is placed.
            bool supportPair = form.LegacySupportPage(source.Owner);
            VisualElement resume = Box(content, "entry-actions entry-resume-action");
            Button google = GoogleAction(resume);
            if (supportPair)
            {
                resume.AddToClassList("entry-guest-pair");
                google.RemoveFromClassList("entry-google-main");
            }
            if (form.GuestOffered) { GuestAction(resume); }
            Label(content, "", "entry-status", "entry-status");
            VisualElement googleLinks = Links(content);
            // The support link and the "use email" link are alternatives. Only one of them is
            // built, according to SupportVisible at build time.
            if (form.SupportVisible) { SupportLink(googleLinks); }
            else { FormLink(googleLinks, "use-email", "Use email instead", () => source.Form.EmailOpen = true); }
            if (form.ContactSupportVisible)
            {
                // Contact support leads the resume row when the legacy support page is shown.
                // Otherwise it sits in the links, and the links are stacked.
                googleLinks.EnableInClassList("entry-links-stacked", !supportPair);
                PlaceContactSupport(ContactSupportAction(googleLinks), resume, googleLinks, supportPair);
            }
            return;
        }
        VisualElement fields = Box(content, "entry-fields");
        VisualElement identity = Box(fields, "entry-field-row");
        LoginField(identity, "email", "Email or username", () => source.Form.Email, value =>
        {
            // Changing the email while support is offered hides the support offer, clears the
            // refusal and empties the status text, so the offer no longer applies to the new
            // address. The comparison is ordinal, so retyping the same text keeps the offer.
            if (source.Form.SupportVisible || source.Form.ContactSupportVisible)
            {
                if (!string.Equals(value, source.Form.Email, StringComparison.Ordinal))
                {
                    source.Form.SupportVisible = false; source.Form.ClearSupportRefusal(); source.Form.Text = string.Empty;
                }
            }
            source.Form.Email = value;
        }, false, phone);
        // On phones the password shares the identity row. Elsewhere it gets its own row.
        VisualElement secret = phone ? identity : Box(fields, "entry-field-row");
        LoginField(secret, "password", "Password", () => source.Form.Password, value => source.Form.Password = value, true, submit: () => source.Owner.LoginAttempt(false));
        VisualElement rememberRow = Box(content, "settings entry-remember");
        // The remember row is built but hidden, and its switch is still bound and refreshed.
        rememberRow.style.display = DisplayStyle.None;
        Label rememberLabel = Label(rememberRow, "", "entry-remember-label", "remember-label");
        int formRevision = revision;
        // Toggles Remember and then calls Refresh, which redraws the switch through
        // RefreshRemember.
        Button remember = new Button(() => { if (formRevision == revision && source.Form.CanAct(source.Owner)) { source.Form.Remember = !source.Form.Remember; Refresh(); } }) { name = "remember" };
        remember.AddToClassList("settings-switch");
        Label rememberValue = new Label { pickingMode = PickingMode.Ignore };
        remember.Add(rememberValue);
        VisualElement rememberMark = Box(remember, "settings-switch-mark");
        rememberMark.pickingMode = PickingMode.Ignore;
        Box(rememberMark, "settings-switch-thumb").pickingMode = PickingMode.Ignore;
        rememberRow.Add(remember);
        localization.Bind(rememberLabel, () => remember.tooltip = FrontDoorCopy.Text("Remember me"));
        localization.Bind(rememberValue, () => SettingsCopy.Text(source.Form.Remember ? "On" : "Off"));
        // Shows the Remember state on the switch: the "on" class, the localized On or Off text,
        // and the enabled flag.
        void RefreshRemember()
        {
            remember.EnableInClassList("on", source.Form.Remember);
            rememberValue.text = SettingsCopy.Text(source.Form.Remember ? "On" : "Off");
            remember.SetEnabled(source.Form.CanAct(source.Owner));
        }
        RefreshRemember();
        refresh.Add(RefreshRemember);
        Label(content, "", "entry-status", "entry-status");
        VisualElement actions = Box(content, "entry-actions entry-login-action");
        Button signIn = LoginAction(actions, "login", "Sign in", () => source.Owner.LoginAttempt(false), true);
        // A second support link is placed first in the actions row. RefreshSupport decides whether
        // it is shown.
        Button supportLead = SupportLink(actions, "account-support-lead");
        Decorate(supportLead);
        actions.Insert(0, supportLead);
        VisualElement links = Links(content);
        Button register = RegistrationAction(links, "register", "Create an account", () => source.Registration.Open());
        register.AddToClassList("entry-first");
        Quiet(register);
        Button forgot = FormLink(links, "forgot", "Forgot password?", source.Owner.FirebaseForgotPassword);
        FormLink(links, "use-google", "Back to Google", () => source.Form.BackToGoogle());
        Button support = SupportLink(links);
        // Built detached. RefreshSupport attaches it, moves it, or removes it as
        // ContactSupportVisible changes.
        Button contactSupport = ContactSupportAction(null);
        // While support is visible and the legacy page is not shown, the support link takes the
        // lead: it is shown and styled as primary, and the duplicate link in the links row is
        // hidden. Sign in is primary only while support is hidden. The forgot-password link is
        // hidden whenever support is visible.
        void RefreshSupport()
        {
            bool visible = source.Form.SupportVisible;
            bool pair = source.Form.LegacySupportPage(source.Owner);
            supportLead.style.display = visible && !pair ? DisplayStyle.Flex : DisplayStyle.None;
            supportLead.EnableInClassList("entry-first", visible && !pair);
            supportLead.EnableInClassList("entry-primary", visible && !pair);
            supportLead.EnableInClassList("ll-btn-main", visible && !pair);
            signIn.EnableInClassList("entry-first", !visible);
            signIn.EnableInClassList("entry-primary", !visible);
            signIn.EnableInClassList("ll-btn-main", !visible);
            forgot.style.display = visible ? DisplayStyle.None : DisplayStyle.Flex;
            support.style.display = visible && !pair ? DisplayStyle.None : DisplayStyle.Flex;
            if (source.Form.ContactSupportVisible) { PlaceContactSupport(contactSupport, actions, links, pair); }
            else if (contactSupport.parent != null) { contactSupport.RemoveFromHierarchy(); }
        }
        RefreshSupport();
        refresh.Add(RefreshSupport);
    }
    /// <summary>
    /// With lead set, the button becomes primary and first, at index 0 of actions. Otherwise it is
    /// appended to links. It only moves when its parent differs, so repeated refreshes keep its
    /// position.
    /// </summary>
    private static void PlaceContactSupport(Button button, VisualElement actions, VisualElement links, bool lead)
    {
        button.EnableInClassList("entry-primary", lead);
        button.EnableInClassList("ll-btn-main", lead);
        button.EnableInClassList("entry-first", lead);
        if (lead) { if (button.parent != actions) { actions.Insert(0, button); } }
        else if (button.parent != links) { links.Add(button); }
    }
    /// <summary>
    /// Builds the registration screen: four fields inside a vertical scroll view, two notices, and
    /// the Back and Register actions.
    /// </summary>
    public void Register(VisualElement content, bool phone = false)
    {
        // Submits the stored email, password and confirmation, then refreshes so busy state and
        // results show on the controls.
        void SubmitRegistration()
        {
            source.Registration.Submit(source.Registration.Email, source.Registration.Password, source.Registration.Confirmation);
            Refresh();
        }
        // Shared by the Register button and Enter in any field. It needs a registration, not busy,
        // CanAct and CanSubmit.
        bool CanRegister()
        {
            return source.Registration != null && !source.Registration.Busy && source.Form.CanAct(source.Owner)
                && source.Registration.CanSubmit;
        }
        OwnedLabel(content, "Create an account", "entry-title entry-heading");
        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical) { name = "register-scroll" };
        scroll.AddToClassList("entry-register-scroll");
        content.Add(scroll);
        VisualElement fields = Box(scroll, "entry-fields");
        VisualElement account = Box(fields, "entry-field-row entry-field-row-first");
        RegistrationField(account, "email", "Email", () => source.Registration.Email, value => source.Registration.Email = value, false, false, true, SubmitRegistration, CanRegister);
        VisualElement verification = Box(fields, "entry-field-row");
        RegistrationField(verification, "confirm-email", "Confirm email", () => source.Registration.ConfirmEmail, value => source.Registration.ConfirmEmail = value, false, false, true, SubmitRegistration, CanRegister);
        VisualElement security = Box(fields, "entry-field-row");
        RegistrationField(security, "new-password", "Password", () => source.Registration.Password, value => source.Registration.Password = value, true, true, submit: SubmitRegistration, canSubmit: CanRegister);
        RegistrationField(security, "confirm-password", "Confirm password", () => source.Registration.Confirmation, value => source.Registration.Confirmation = value, true, submit: SubmitRegistration, canSubmit: CanRegister);
        OwnedLabel(scroll, "Use a real email you can open. If the email is wrong or fake, you cannot reset your password and you lose this account when passwords are reset.", "entry-registration-warning").name = "registration-email-warning";
        OwnedLabel(scroll, "Cyrolin servers never store your password.", "entry-registration-notice").name = "registration-password-notice";
        Label(content, "", "entry-status", "entry-status");
        VisualElement actions = Box(content, "entry-actions");
        Button back = RegistrationAction(actions, "back-login", "Back", source.Registration.Back);
        back.AddToClassList("entry-first");
        RegistrationAction(actions, "create-account", "Register", SubmitRegistration, true, CanRegister);
    }
    /// <summary>
    /// Like LoginAction, but it also blocks while registration is missing or busy. An optional
    /// predicate adds a further condition.
    /// </summary>
    private Button RegistrationAction(VisualElement parent, string id, string title, Action run, bool primary = false, Func<bool> allowed = null)
    {
        Func<bool> canRun = () => source.Registration != null && !source.Registration.Busy && source.Form.CanAct(source.Owner) && (allowed == null || allowed());
        Button button = new Button(() => { if (canRun()) { run(); } }) { name = id };
        localization.Bind(button, () => button.tooltip = FrontDoorCopy.Text(title));
        button.AddToClassList("entry-button"); if (primary) { button.AddToClassList("entry-primary"); }
        parent.Add(button); Decorate(button, primary);
        refresh.Add(() => button.SetEnabled(canRun()));
        return button;
    }
    private void RegistrationField(VisualElement parent, string id, string title, Func<string> read, Action<string> write, bool secret = false, bool first = false, bool email = false, Action submit = null, Func<bool> canSubmit = null)
    {
        VisualElement group = Box(parent, "entry-field");
        if (first) { group.AddToClassList("entry-field-first"); }
        Label label = Label(group, "", "entry-field-label");
        TextField input = new TextField { name = id, isPasswordField = secret }; input.AddToClassList("entry-input");
        localization.Bind(label, () => FrontDoorCopy.Text(title).ToUpperInvariant());
        input.SetValueWithoutNotify(read());
        group.Add(input);
        // Scrolls the focused field's group into view inside the nearest ancestor scroll view, if
        // there is one.
        input.RegisterCallback<FocusInEvent>(_ => input.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(group));
        if (email) { input.keyboardType = TouchScreenKeyboardType.EmailAddress; }
        int fieldRevision = revision;
        // Edits are also dropped while registration is busy, so in-flight values stay unchanged.
        input.RegisterValueChangedCallback(evt => { if (evt.target == input && fieldRevision == revision && !source.Registration.Busy && source.Form.CanAct(source.Owner)) { write(evt.newValue); } });
        if (submit != null)
        {
            input.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) { return; }
                // Enter combined with Shift, Control, Alt or Command does not submit.
                if ((evt.modifiers & (EventModifiers.Shift | EventModifiers.Control | EventModifiers.Alt | EventModifiers.Command)) != 0) { return; }
                if (fieldRevision == revision && (canSubmit == null || canSubmit())) { submit(); }
            }, TrickleDown.TrickleDown);
        }
        refresh.Add(() => { input.SetEnabled(!source.Registration.Busy && source.Form.CanAct(source.Owner)); if (input.value != read()) { input.SetValueWithoutNotify(read()); } input.EnableInClassList("entry-input-empty", string.IsNullOrEmpty(input.value)); });
    }
    /// <summary>
    /// A label with localized text from caption. It is used for headings and notices.
    /// </summary>
    private Label OwnedLabel(VisualElement parent, string caption, string css)
    {
        Label label = Label(parent, "", css);
        localization.Bind(label, () => FrontDoorCopy.Text(caption));
        return label;
    }
    /// <summary>
    /// Turns a text link back into a skinned button. StyleKeyword.Null clears the inline background
    /// set by Quiet, so the stylesheet applies again, and the account-switch class is added.
    /// </summary>
    private static void Loud(Button button)
    {
        button.RemoveFromClassList("entry-text-link");
        button.style.backgroundImage = StyleKeyword.Null;
        Decorate(button);
        button.AddToClassList(AccountSwitchClass);
    }
    /// <summary>
    /// Styles a button as a plain text link by removing the skin classes and setting the inline
    /// background image to none.
    /// </summary>
    public static void Quiet(Button button)
    {
        button.RemoveFromClassList("ll-btn"); button.RemoveFromClassList("ll-v3-button");
        button.AddToClassList("entry-text-link");
        button.style.backgroundImage = StyleKeyword.None;
    }
}
