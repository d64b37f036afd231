/*
 * Builds and drives the game's front-door screen in UI Toolkit: sign-in, the terms and update
 * dialogs, a news column, world and server lists, character creation, and startup or loading
 * progress. The constructor looks up named elements in the supplied document, wires their
 * callbacks and calls Refresh. Refresh reads the current state from FrontDoorSource, toggles root
 * style classes, rebuilds the content area only when a render key changes, and then positions
 * everything through ApplyLayout. Layout needs SetViewport first: until it has given the canvas a
 * positive size, ApplyLayout does nothing. In login states PlaceLogin composes a design-size panel
 * scaled uniformly, and geometry-change callbacks feed back into it through Replace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

/// <summary>
/// UI Toolkit presentation for the front door. FrontDoorSource holds the
/// state; this class builds and places the visual tree for it.
/// </summary>
public sealed class FrontDoorView : IDisposable
{
    /// <summary>
    /// Matches a link tag whose id may be double-quoted, single-quoted or bare up to whitespace or
    /// '&gt;', and captures the id and the caption. Singleline lets a caption span line breaks, and
    /// the lazy caption stops at the first closing tag, so two links on one line stay separate;
    /// RefreshNewsBody rewrites each match.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex FeedLink = new System.Text.RegularExpressions.Regex(
        "<link\\s*=\\s*(?:\"(?<id>[^\"]+)\"|'(?<id>[^']+)'|(?<id>[^\\s>]+))>(?<caption>.*?)</link>",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
    /// <summary>
    /// False in batch mode, so PlaceLogin does not set the animation classes there; as a public
    /// static field it applies to every instance and can be changed from outside.
    /// </summary>
    public static bool Animate = !Application.isBatchMode;

    /// <summary>
    /// Holds the screen state; it is created here and disposed together with the view.
    /// </summary>
    readonly FrontDoorSource source;
    readonly LocalizedVisualTree localization;
    readonly FrontDoorForms forms;
    FrontDoorCharacterCreateForm creationForm;
    /// <summary>
    /// These element references are looked up once in the constructor and kept for the view's
    /// lifetime; content is the area that Refresh clears and rebuilds for each state.
    /// </summary>
    readonly VisualElement root, panel, content, overlay, rail, news, header, updateOverlay, newsRows;
    readonly VisualElement loginStage, loginBar, loginSheet;
    readonly VisualElement newsFailure, newsHeader;
    readonly Label updateTitle, updateMessage;
    readonly Button updateLater, updateInstall;
    readonly Button newsRetry, newsClose;
    readonly Button uiSmaller, uiBigger, characterClose, characters, language, headerLogout;
    readonly MenuLanguageControl languageControl;
    readonly Image logo, shadeHalo, shadeFloor;
    readonly Toggle agree;
    readonly Button proceed;
    readonly Label newsBody, version, newsLinkHint;
    readonly VisualElement newsDiscordLinks;
    /// <summary>
    /// renderedKey is the state key the content was last built for, and null means the content is
    /// empty; displayedNews is the news text last written into the body, compared so that unchanged
    /// news is not parsed again.
    /// </summary>
    string renderedKey, displayedNews;
    /// <summary>
    /// serverWorldTitle, serverScrollOffset and cancelServerScrollRestore carry the server list's
    /// scroll position across rebuilds for the same world; the cancel action is non-null only while
    /// a restore is waiting for layout.
    /// </summary>
    string serverWorldTitle;
    Vector2 serverScrollOffset;
    Action cancelServerScrollRestore;
    /// <summary>
    /// formStatus, barAction and barLinks are looked up again after each content rebuild and read
    /// by PlaceLogin; any of them is null when the current form has no such element.
    /// </summary>
    Label formStatus;
    VisualElement barAction, barLinks;
    /// <summary>
    /// canvas is the safe area in points at the device scale, design is the safe area in design
    /// units at the login scale, and viewport is the full screen in pixels; canvas.x stays zero
    /// until SetViewport has run.
    /// </summary>
    Vector2 canvas, design, viewport;
    Rect safeArea;
    /// <summary>
    /// sheetHeight keeps the last measured height of the open login sheet so the sheet can keep
    /// that height while it is closed.
    /// </summary>
    float headerHeight, sheetHeight;
    /// <summary>
    /// appliedLogin is null when layout must decide again, and otherwise says whether the login
    /// composition is in place; shownSheet records the sheet state of the last placement so that a
    /// later change can turn on the logo animation.
    /// </summary>
    bool? appliedLogin, shownSheet;
    /// <summary>
    /// Upper bound on the per-tick attempts ScheduleNewsFocus makes while layout settles.
    /// </summary>
    const int NewsFocusMaxAttempts = 10;
    bool newsFull;
    bool logoAnimates;
    /// <summary>
    /// The row that opened the full news view, kept together with its name so focus can return to
    /// it on close even if the rows were rebuilt in between.
    /// </summary>
    VisualElement openedNewsRow;
    string openedNewsRowName;
    IVisualElementScheduledItem newsFocusSchedule;
    /// <summary>
    /// renderedFeed is the resolved feed the rows were last built from, and renderedNewsText the
    /// raw news at that moment; NewsIsReadable counts the body only while it still matches.
    /// </summary>
    string renderedFeed, renderedNewsText;
    /// <summary>
    /// Minimum touch size in physical pixels; Tap divides it by a scale to get points.
    /// </summary>
    const float TapPixels = 54f;
    /// <summary>
    /// Physical-pixel text size from which font-size floors are derived for the current scale.
    /// </summary>
    const float LoadingErrorTextPixels = 16f;
    /// <summary>
    /// placedFlags and renderedRows start at -1, and placeDirty starts true, so the first row build
    /// and the first placement always run.
    /// </summary>
    int placedFlags = -1;
    int renderedRows = -1;
    bool placeDirty = true;
    /// <summary>
    /// Frame on which Escape or a navigation cancel closed the full news; CloseNews still reports
    /// the close as handled during that same frame.
    /// </summary>
    int newsClosedByKeyFrame = -1;
    float designScale = 1f;
    /// <summary>
    /// FrontDoorWorldPing version last applied to the world marks; -1 forces the next
    /// UpdateWorldMarks to apply.
    /// </summary>
    int worldPingVersion = -1;
    Button maintenanceRetry, errorRetry;
    /// <summary>
    /// Scales last used to size the error retry and the loading status text; zero means not
    /// applied, and both are reset on every content rebuild.
    /// </summary>
    float mapRetryScale, loadingErrorScale;
    /// <summary>
    /// progressOnly is true in the loading state; placing blocks re-entrant placement from geometry
    /// events raised during PlaceLogin; disposed makes callbacks and Refresh return early.
    /// </summary>
    bool progressOnly, placing, disposed;
    const float NewsReadingWidth = 900f;
    const float SavedAccountButtonWidth = 980f;
    const float VersionBaseRight = 16f;
    const float VersionBaseBottom = 2f;
    const float OverlayBasePadding = 16f;
    /// <summary>
    /// Device scale from the last SetViewport; zero before the first call, and several fitting
    /// methods return early or skip work until it is positive.
    /// </summary>
    float appliedScale;
    /// <summary>
    /// First measured width of each of the two server value header columns, used as a minimum;
    /// cleared whenever the content is rebuilt or hidden.
    /// </summary>
    readonly float[] serverColumnFloors = new float[2];
    /// <summary>
    /// State of one compact world row: the world, its mark label, its Next button, and whether the
    /// world is the last played or the best one. Only compact rows are tracked, so UpdateWorldMarks
    /// has nothing to update for the full row layout.
    /// </summary>
    sealed class WorldRow
    {
        public RemoteData.Worlds World;
        public Label Mark;
        public Button Next;
        public bool Last, Best;
    }
    readonly List<WorldRow> worldRows = new List<WorldRow>();
    /// <summary>
    /// Primary buttons of the current content, collected after each rebuild; in sign-in states
    /// Refresh disables them until the news has been accepted and the start gate is ready.
    /// </summary>
    readonly List<Button> mainButtons = new List<Button>();
    /// <summary>
    /// Text elements of the compact news rows that NewsIsReadable checks for visibility.
    /// </summary>
    readonly List<TextElement> newsRowTexts = new List<TextElement>();
    /// <summary>
    /// Expects the document to contain the front-door tree with the named elements queried below.
    /// Builds the news header outline, the news failure box and the update dialog in code, binds
    /// localized captions, wires button and keyboard handlers, and finishes with one Refresh so the
    /// first state is shown.
    /// </summary>
    public FrontDoorView(VisualElement document, ObjectHelper owner)
    {
        source = new FrontDoorSource(owner);
        root = document.Q("front-door");
        panel = root.Q("entry-panel");
        content = root.Q("entry-content");
        overlay = root.Q("entry-terms");
        root.AddToClassList("ll-safe-area");
        rail = root.Q("entry-rail");
        news = root.Q("entry-news");
        header = root.Q("entry-header");
        PanelWindowSizing.Header(header, 48f);
        newsRows = root.Q("news-rows");
        logo = root.Q<Image>("entry-logo");
        loginStage = root.Q("entry-login-stage");
        loginBar = root.Q("entry-bar");
        loginSheet = root.Q("entry-sheet");
        shadeHalo = root.Q<Image>("entry-shade-halo");
        shadeFloor = root.Q<Image>("entry-shade-floor");
        // Both shade images stretch their small generated textures over whatever rectangle
        // PlaceLogin gives them.
        shadeHalo.scaleMode = shadeFloor.scaleMode = ScaleMode.StretchToFill;
        newsBody = root.Q<Label>("news-body");
        version = root.Q<Label>("entry-client-version");
        newsBody.emojiFallbackSupport = false;
        newsDiscordLinks = root.Q("news-discord-links");
        newsLinkHint = root.Q<Label>("news-link-hint");
        // The start gate asks this view whether the news is currently readable; Dispose removes
        // the hook only if it still points at this instance.
        FrontDoorStartGate.CanReadNews = NewsIsReadable;
        // One callback shared by every measured element: a geometry change marks placement dirty
        // and, in the login composition, places it again through Replace.
        EventCallback<GeometryChangedEvent> measure = _ => Replace();
        news.RegisterCallback(measure);
        loginSheet.RegisterCallback(measure);
        version.RegisterCallback(measure);
        header.RegisterCallback(measure);
        newsClose = root.Q<Button>("news-close");
        FrontDoorForms.Decorate(newsClose, false);
        // The bool returned by CloseNews is discarded for clicks.
        newsClose.clicked += () => CloseNews();
        news.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Only Escape while the full news view is open is handled, so in every other case the
            // key reaches outer handlers.
            if (disposed || !newsFull || evt.keyCode != KeyCode.Escape) return;
            // Recording the frame lets a CloseNews call for this same key press report it as
            // handled even though the view is already closed by then.
            newsClosedByKeyFrame = Time.frameCount;
            CloseNews();
            evt.StopPropagation();
            evt.PreventDefault();
        });
        // Runtime UI can be driven by a controller's B/menu button, which is a
        // navigation cancel rather than a physical Escape keystroke.
        news.RegisterCallback<NavigationCancelEvent>(evt =>
        {
            // Same handling as for Escape, for a controller cancel while the full news is open.
            if (disposed || !newsFull) return;
            newsClosedByKeyFrame = Time.frameCount;
            CloseNews();
            evt.StopPropagation();
            evt.PreventDefault();
        });
        // The localization helper is given FitTextLayout as a callback, and every later Bind call
        // registers a caption function with it.
        localization = new LocalizedVisualTree(root, FitTextLayout);
        forms = new FrontDoorForms(source, localization);
        var newsTitle = root.Q<Label>("news-heading");
        newsHeader = FrontDoorForms.Box(news, "entry-news-header", "entry-news-header");
        news.Insert(0, newsHeader);
        // Eight offset copies of the heading form its outline.
        var newsOutlines = new List<Label>();
        // Offsets are 2 units rounded along eight directions 45 degrees apart: i=0 gives (2,0),
        // i=1 gives (1,1) because 1.41 rounds to 1, i=2 gives (0,2), i=4 gives (-2,0). Picking is
        // ignored so the copies never take clicks.
        for (var i = 0; i < 8; i++)
        {
            var outline = FrontDoorForms.Label(newsHeader, "", "entry-section entry-news-outline ll-text-decor-copy", null);
            outline.pickingMode = PickingMode.Ignore;
            var angle = i * Mathf.PI / 4f;
            outline.style.translate = new Translate(
                Mathf.Round(Mathf.Cos(angle) * 2f),
                Mathf.Round(Mathf.Sin(angle) * 2f));
            newsOutlines.Add(outline);
        }
        // The real title is added after the outline copies, so it is drawn above them.
        newsHeader.Add(newsTitle);
        // A failed news read is shown inside the news panel.
        newsFailure = FrontDoorForms.Box(news, "entry-news-failure", null);
        // Index 1 places the failure box right after the header inserted at index 0.
        news.Insert(1, newsFailure);
        FrontDoorForms.Label(newsFailure, "", "entry-copy", "entry-news-error");
        // The news retry is not styled as primary; its caption switches to the working text while
        // a news request is in flight.
        newsRetry = ErrorRetry(newsFailure, "entry-news-retry",
            source.Owner.RetryNewsNow, false, () => RetryCaption(FrontDoorNews.IsRequesting(source.Owner)));
        newsFailure.RegisterCallback(measure);
        newsRetry.AddToClassList("entry-news-retry");
        localization.Bind(root.Q<Label>("entry-ui-size-label"), () => SettingsCopy.Text("UI size"));
        // Shows the UI factor with two decimals in invariant culture, for example 1.05x,
        // independent of the player's locale.
        localization.Bind(root.Q<Label>("entry-ui-size-value"),
            () => UiScale.Factor.ToString("0.00", CultureInfo.InvariantCulture) + "x");
        uiSmaller = root.Q<Button>("entry-ui-size-minus");
        uiBigger = root.Q<Button>("entry-ui-size-plus");
        // Each press moves the factor by 0.05; Refresh disables the buttons at MenuMin and at 1.5.
        uiSmaller.clicked += () => UiScale.Set(UiScale.Factor - 0.05f);
        uiBigger.clicked += () => UiScale.Set(UiScale.Factor + 0.05f);
        FrontDoorForms.Decorate(uiSmaller, false);
        FrontDoorForms.Decorate(uiBigger, false);
        language = root.Q<Button>("menu-language");
        language.RegisterCallback(measure);
        FrontDoorForms.Decorate(language, false);
        // The language control calls Refresh back when it needs the screen updated; the owner is
        // read lazily through the lambda.
        languageControl = new MenuLanguageControl(language, panel, localization, () => source.Owner,
            Refresh, null);
        var back = characterClose = root.Q<Button>("entry-character-close");
        InventoryPresentation.BindFlowClose(back, header, 52f);
        // Closing leaves the creation flow, and Refresh rebuilds the content for the resulting
        // state.
        back.clicked += () =>
        {
            source.Creation.Close();
            Refresh();
        };
        var _characters = characters = root.Q<Button>("entry-characters");
        FrontDoorForms.Decorate(_characters, false);
        localization.Bind(_characters, () => FrontDoorSource.L("ui.frontdoor.character.choose", "Choose your hero"));
        _characters.clicked += () =>
        {
            // Ignored while the source reports navigation as blocked.
            if (!source.CanNavigate) return;
            source.Creation.OpenSelection();
            Refresh();
        };
        var account = root.Q<Label>("entry-account");
        // Rich text is off so an account caption containing tags is shown literally.
        account.enableRichText = false;
        localization.Bind(account, () =>
        {
            var caption = source.SignedInCaption;
            // The empty-caption class is set whenever the source has no signed-in caption.
            account.EnableInClassList("entry-account-none", caption.Length == 0);
            return caption;
        });
        var _headerLogout = headerLogout = root.Q<Button>("entry-logout");
        FrontDoorForms.Decorate(_headerLogout, false);
        localization.Bind(_headerLogout, () => FrontDoorSource.L("ui.frontdoor.log.out", "Log out"));
        // Guests get a confirmation before the session is dropped; other accounts log out at once.
        _headerLogout.clicked += () => GuardGuestLogOut(() =>
        {
            source.LogoutFromHeroes();
            Refresh();
        });
        localization.Bind(newsTitle, () =>
        {
            var caption = FrontDoorCopy.Text("News").ToUpperInvariant();
            // The binding also writes the same upper-cased caption into all eight outline copies
            // so they stay in step with the visible title.
            foreach (var outline in newsOutlines) outline.text = caption;
            return caption;
        });
        localization.Bind(root.Q<Label>("entry-context"), () =>
        {
            // Character states name the hero step; the other states map to fixed captions, with
            // "Your account" as the fallback for any state not listed.
            if (source.State == "create" || source.State == "characters")
                return FrontDoorSource.L(source.Creation.FormOpen
                    ? "ui.frontdoor.create.hero" : "ui.frontdoor.character.choose", "Choose your hero");
            return FrontDoorCopy.Text(source.State == "startup" ? "Startup" :
                source.State == "loading" ? "Connection" :
                source.State == "worlds" ? "Choose a world" :
                source.State == "servers" ? "Choose a server" : "Your account");
        });
        // The document element itself ignores pointer events, so hits pass through it to its
        // children or to whatever is behind.
        document.pickingMode = PickingMode.Ignore;
        // The logo sprite is null when the resource database instance is missing.
        var logoSprite = list_of_resourcesDB.instance != null
            ? list_of_resourcesDB.instance.getCachedSpriteFromUiAtlas("logo_long") : null;
        root.Q<Image>("entry-logo").sprite = logoSprite;
        root.Q<Image>("entry-logo").scaleMode = ScaleMode.ScaleToFit;
        root.Q<Image>("entry-film").scaleMode = ScaleMode.ScaleAndCrop;
        // The predicate passed in is true whenever the root is not in the login state.
        ClientVersionLabel.Install(root.Q<Label>("entry-client-version"),
            () => !root.ClassListContains("entry-login-state"));
        // Links in the news body are opened by the source; a recovery hint is
        // shown inside the news scroll view.
        root.Q<Label>("news-body").RegisterCallback<PointerUpLinkTagEvent>(evt =>
        {
            // Converts the news viewport from panel coordinates to screen pixels: multiply by the
            // device scale and flip the y axis, because screen y runs up from the bottom. Example:
            // a viewport whose bottom edge is at 200 points, at scale 2 on a 1080-pixel screen,
            // gets y = 1080 - 400 = 680.
            var body = root.Q<ScrollView>("news-scroll").contentViewport.worldBound;
            var screen = new Rect(
                body.x * appliedScale,
                viewport.y - body.yMax * appliedScale,
                body.width * appliedScale,
                body.height * appliedScale);
            var hint = root.Q<Label>("news-link-hint");
            // Any previous hint is cleared before the new link is handled.
            hint.text = string.Empty;
            hint.RemoveFromClassList("entry-news-hint-visible");
            source.OpenNewsLink(evt.linkID, screen, (title, description) =>
            {
                // With a title, the hint shows it on the first line and the description below it.
                hint.text = string.IsNullOrEmpty(title) ? description : title + "\n" + description;
                hint.AddToClassList("entry-news-hint-visible");
                // Scrolling waits for a scheduled tick so the hint's new text has been laid out
                // first.
                hint.schedule.Execute(() => root.Q<ScrollView>("news-scroll").ScrollTo(hint));
            });
            evt.StopPropagation();
        });
        Owned(root.Q<Label>("terms-title"), "Welcome to Cyrolin Online");
        localization.Bind(root.Q<Label>("terms-message"), () =>
        {
            // Only the text after the first line break is shown here.
            var message = FrontDoorSource.L("ui.tandc.welcome",
                "To continue, accept the terms and conditions and privacy policy.");
            // Example: "Welcome\nTo continue..." yields "To continue..."; a message without a line
            // break is shown whole.
            var separator = message.IndexOf('\n');
            return separator < 0 ? message : message.Substring(separator + 1);
        });
        agree = root.Q<Toggle>("terms-agree");
        agree.text = "Agree";
        localization.Bind(agree.Q<Label>(), () => FrontDoorSource.L("ui.tandc.agree", "Agree with Privacy Policy & Terms and Conditions"));
        // Only changes whose target is the toggle itself are written to the source, not change
        // events coming from elements inside it.
        agree.RegisterValueChangedCallback(evt => { if (!disposed && ReferenceEquals(evt.target, agree)) source.Agreement = evt.newValue; });
        var links = root.Q("terms-links");
        // Builds the privacy and terms buttons; the first one added to the empty container gets
        // entry-first.
        foreach (var name in new[] { "open_privacy_policy", "open_terms_and_conditions" })
        {
            var link = new Button(() => source.OpenPolicy(name == "open_privacy_policy")) { text = name == "open_privacy_policy" ? "Privacy policy" : "Terms and conditions", name = name };
            link.AddToClassList("entry-button");
            if (links.childCount == 0) link.AddToClassList("entry-first");
            links.Add(link);
            FrontDoorForms.Decorate(link, false);
            Owned(link, name == "open_privacy_policy" ? "Privacy policy" : "Terms and conditions");
        }
        proceed = root.Q<Button>("terms-continue");
        Owned(proceed, "Continue");
        FrontDoorForms.Decorate(proceed, true);
        // Continue acts only while the terms are shown and agreed; Refresh also keeps it disabled
        // until the box is ticked.
        proceed.clicked += () => { if (!disposed && source.TermsVisible && source.Agreement) source.Agree(); };
        // The update dialog is built in code as an overlay on the root, with its title and message
        // worded for a required or a recommended update.
        updateOverlay = FrontDoorForms.Box(root, "entry-overlay", "entry-update");
        var updateDialog = FrontDoorForms.Box(updateOverlay, "entry-dialog", null);
        updateTitle = FrontDoorForms.Label(updateDialog, "", "entry-label entry-title", "update-title");
        updateMessage = FrontDoorForms.Label(updateDialog, "", "entry-label entry-copy", "update-message");
        localization.Bind(updateTitle, () => FrontDoorSource.L(
            FrontDoorVersion.Required(source.Owner) ? "ui.version.required.title" : "ui.version.recommended.title",
            FrontDoorVersion.Required(source.Owner) ? "Update required" : "New version available"));
        localization.Bind(updateMessage, () => FrontDoorSource.L(
            FrontDoorVersion.Required(source.Owner) ? "ui.version.required.message" : "ui.version.recommended.message",
            FrontDoorVersion.Required(source.Owner)
                ? "Update Cyrolin Online to continue."
                : "A new version of Cyrolin Online is available."));
        var actions = FrontDoorForms.Box(updateDialog, "entry-actions", null);
        // Refresh hides Later when the update is required, so it can only postpone a recommended
        // one.
        updateLater = new Button(() => { if (!disposed) { FrontDoorVersion.Later(source.Owner); Refresh();} }) { name = "update-later" };
        updateLater.AddToClassList("entry-button");
        updateLater.AddToClassList("entry-first");
        actions.Add(updateLater);
        FrontDoorForms.Decorate(updateLater, false);
        localization.Bind(updateLater, () => FrontDoorSource.L("ui.version.later", "Later"));
        var updateOpen = new Button(() => { if (!disposed) { FrontDoorVersion.Update(source.Owner); Refresh();} }) { name = "update-open" };
        updateOpen.AddToClassList("entry-button");
        updateOpen.AddToClassList("entry-primary");
        actions.Add(updateOpen);
        FrontDoorForms.Decorate(updateOpen, true);
        localization.Bind(updateOpen, () => FrontDoorSource.L("ui.version.update", "Update"));
        // Install reports completion through its callback, which refreshes unless the view has
        // been disposed meanwhile.
        updateInstall = new Button(() => { if (!disposed) FrontDoorVersion.Install(source.Owner, () => { if (!disposed) Refresh(); }); }) { name = "update-install" };
        updateInstall.AddToClassList("entry-button");
        updateInstall.AddToClassList("entry-update-install");
        // The install control sits in the header, right after the context label.
        header.Insert(header.IndexOf(root.Q("entry-context")) + 1, updateInstall);
        FrontDoorForms.Decorate(updateInstall, true);
        localization.Bind(updateInstall, () => FrontDoorSource.L("ui.version.restart", "Restart to install"));
        // Removed again in Dispose.
        FrontDoorPlayUpdate.ReadinessChanged += Refresh;
        updateOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Escape is consumed on the update dialog so it cannot dismiss the dialog or reach
            // handlers behind it.
            if (evt.keyCode != KeyCode.Escape) return;
            evt.StopImmediatePropagation();
            evt.PreventDefault();
        });
        Refresh();
    }

    /// <summary>
    /// Takes the safe area and the full screen size in pixels, with the safe area measured from the
    /// bottom-left as the top-inset arithmetic shows. Stores them, derives the device scale, sizes
    /// the header chrome, converts the insets to points and places the panel; then forces a fresh
    /// layout decision and re-fits the tap targets and server columns. Refresh calls it again when
    /// the scale or UI size has changed.
    /// </summary>
    public void SetViewport(Rect safe, Vector2 pixels)
    {
        safeArea = safe;
        viewport = pixels;
        var deviceScale = appliedScale = UiScale.ScaleForViewport(pixels, safe);
        // Example: at device scale 1 the chrome is max(52, 54) = 54 points square and the header
        // 55; at scale 2 it is max(52, 27) = 52.
        var chromeSize = Tap(deviceScale);
        foreach (var chrome in new[] { uiSmaller, uiBigger, updateInstall, characters, headerLogout })
        {
            chrome.style.minWidth = chromeSize;
            chrome.style.height = chrome.style.minHeight = chromeSize;
        }
        headerHeight = chromeSize + 1f;
        PanelWindowSizing.Header(header, headerHeight);
        header.style.height = headerHeight;
        rail.style.top = news.style.top = headerHeight;
        // Insets in points; the top inset is the screen height minus the safe area's top edge.
        // Example: a safe area starting 88 pixels from the left, at scale 2, gives left = 44.
        var left = safe.xMin / deviceScale;
        var right = (pixels.x - safe.xMax) / deviceScale;
        var top = (pixels.y - safe.yMax) / deviceScale;
        var bottom = safe.yMin / deviceScale;
        root.style.left = 0f;
        root.style.right = 0f;
        // The Screen Space - Overlay UIDocument already covers the physical
        // viewport, so the root keeps zero offsets on every side.
        root.style.top = 0f;
        root.style.bottom = 0f;
        // The version label keeps a fixed margin plus the right and bottom insets.
        version.style.right = VersionBaseRight + right;
        version.style.bottom = VersionBaseBottom + bottom;
        foreach (var modal in new[] { overlay, updateOverlay })
        {
            if (modal == null) continue;
            // Modal padding includes the safe-area insets.
            modal.style.paddingLeft = OverlayBasePadding + left;
            modal.style.paddingRight = OverlayBasePadding + right;
            modal.style.paddingTop = OverlayBasePadding + top;
            modal.style.paddingBottom = OverlayBasePadding + bottom;
        }
        // canvas uses the device scale while design uses the login scale; PlaceLogin scales the
        // panel by their ratio.
        canvas = safe.size / deviceScale;
        designScale = LoginScale(pixels);
        design = safe.size / designScale;
        PanelWindowSizing.Place(panel, new Rect(safe.position / deviceScale, canvas), pixels / deviceScale);
        // Clearing appliedLogin and marking placement dirty makes ApplyLayout redo the composition
        // for the new sizes.
        appliedLogin = null;
        placeDirty = true;
        ApplyLayout();
        FitRefreshButton();
        FitServerColumns();
        FitTapTargets();
    }

    /// <summary>
    /// Points needed for a TapPixels touch target at the given scale, never below 52; the scale is
    /// floored at 0.01 so zero cannot divide. Example: scale 0.5 gives ceil(54 / 0.5) = 108.
    /// </summary>
    static float Tap(float deviceScale) =>
        Mathf.Max(52f, Mathf.Ceil(TapPixels / Mathf.Max(deviceScale, 0.01f)));

    void FitTapTargets()
    {
        // Nothing is sized before the first SetViewport.
        if (appliedScale <= 0f) return;
        var login = root.ClassListContains("entry-login-state");
        // Inside the login panel the effective scale is designScale, because the panel is scaled
        // by designScale / appliedScale on top of the device scale.
        var inside = login ? designScale : appliedScale;
        var guard = Tap(inside);
        // The terms toggle is sized at the device scale in every state.
        agree.style.minHeight = Tap(appliedScale);
        // When the news is unavailable during sign-in, the news retry stands in for the form and
        // gets at least 56 points.
        newsRetry.style.minHeight = root.ClassListContains("entry-news-unavailable")
                                    && root.ClassListContains("entry-signin")
            ? Mathf.Max(56f, guard) : guard;
        newsClose.style.width = newsClose.style.height = newsClose.style.minWidth = newsClose.style.minHeight = guard;
        // Text links in the login sheet, without the legacy support page, fall back to their
        // style-sheet height; StyleKeyword.Null removes the inline minimum.
        var bareLinks = login && content.parent == loginSheet
                        && !source.Form.LegacySupportPage(source.Owner);
        var linkGuard = bareLinks ? StyleKeyword.Null : new StyleLength(guard);
        content.Query<Button>(null, "entry-text-link").ForEach(button => button.style.minHeight = linkGuard);
        content.Query<Button>(null, "entry-contact-support").ForEach(button => button.style.minHeight = guard);
        content.Query<Button>(null, "entry-account-switch").ForEach(button => button.style.minHeight = guard);
        var logout = content.Q<Button>("logout");
        if (logout != null) logout.style.minHeight = guard;
    }

    /// <summary>
    /// The login scale grows with screen height relative to 1080 pixels times the UI factor, with
    /// MenuMin as a floor. Example: a 720-pixel screen at factor 1 gives 0.667, unless MenuMin is
    /// larger.
    /// </summary>
    static float LoginScale(Vector2 pixels)
    {
        return Mathf.Max(pixels.y / 1080f * UiScale.Factor, UiScale.MenuMin);
    }

    /// <summary>
    /// Reads the inline display style that Refresh sets.
    /// </summary>
    public bool IsVisible => root.style.display != DisplayStyle.None;
    /// <summary>
    /// The loading state keeps the screen visible without the menu background.
    /// </summary>
    public bool ShowsMenuBackground => IsVisible && !progressOnly;
    /// <summary>
    /// True while the full news, the terms or the update dialog shows outside the loading state;
    /// Refresh sets it and clears it whenever the view hides.
    /// </summary>
    public bool HoldsMenuFilm { get; private set; }
    public VisualElement Root => root;

    public void SetBackground(Texture texture)
    {
        var image = root.Q<Image>("entry-film");
        image.image = texture;
        image.scaleMode = ScaleMode.ScaleAndCrop;
    }

    /// <summary>
    /// Brings the whole screen in line with the source. Visibility and state classes are set first,
    /// the content is rebuilt only when the render key changed, layout runs, then captions,
    /// statuses and enabled flags are updated and layout runs once more, because those steps change
    /// classes that PlaceLogin reads. When nothing changed, the key and flag checks skip the
    /// rebuild and the placement.
    /// </summary>
    public void Refresh()
    {
        if (disposed) return;
        // Re-place everything when the viewport scale or the UI size changed
        // since the last placement.
        if (appliedScale > 0f && (!Mathf.Approximately(UiScale.ScaleForViewport(viewport, safeArea), appliedScale)
                                  || !Mathf.Approximately(LoginScale(viewport), designScale)))
            SetViewport(safeArea, viewport);
        // Lets the source advance its server refresh before the state is read.
        source.UpdateServerRefresh();
        // With automatic sign-in, reaching a selection screen makes the source show the restored
        // account.
        if (source.Owner.AutomaticSignIn && (source.Creation.SelectionVisible || FrontDoorSource.SelectionVisible(source.Owner)))
            FrontDoorSource.ShowRestoredAccount(source.Owner);
        var state = source.State;
        progressOnly = state == "loading";
        root.EnableInClassList("entry-progress-only", progressOnly);
        var mapLoadFailed = state == "loading" && source.Owner.MapLoadFailed;
        root.EnableInClassList("entry-map-load-failed", mapLoadFailed);
        var terms = source.TermsVisible;
        var updateVisible = FrontDoorVersion.Visible(source.Owner);
        // The root hides only when there is no state and neither the terms nor the update dialog
        // needs showing.
        root.style.display = state == "none" && !terms && !updateVisible ? DisplayStyle.None : DisplayStyle.Flex;
        if (!IsVisible)
        {
            HoldsMenuFilm = false;
            // Do not retain form controls while hidden; they are rebuilt when
            // the screen becomes visible again.
            if (renderedKey != null)
            {
                // Hiding drops all content, forms and bindings and cancels any pending scroll
                // restore; clearing renderedKey forces a full rebuild when the view shows again.
                cancelServerScrollRestore?.Invoke();
                serverScrollOffset = Vector2.zero;
                serverWorldTitle = null;
                renderedKey = null;
                Array.Clear(serverColumnFloors, 0, serverColumnFloors.Length);
                forms.Clear();
                creationForm = null;
                worldRows.Clear();
                localization.Unbind(content);
                content.Clear();
            }
            return;
        }
        // RefreshNewsBody returns early when the news text has not changed.
        RefreshNewsBody();
        var characterForm = state == "create" || state == "characters";
        characterClose.style.display = characterForm ? DisplayStyle.Flex : DisplayStyle.None;
        // Character-step controls show only in the create and characters states and are disabled
        // while a creation request is pending.
        characterClose.SetEnabled(!source.Creation.Pending);
        headerLogout.style.display = characterForm ? DisplayStyle.Flex : DisplayStyle.None;
        headerLogout.SetEnabled(!source.Creation.Pending);
        characters.style.display = state == "worlds" ? DisplayStyle.Flex : DisplayStyle.None;
        characters.SetEnabled(source.CanNavigate);
        // World and server lists and the character forms use the wide layout and hide the news
        // column.
        var list = state == "worlds" || state == "servers";
        var wide = list || characterForm;
        root.EnableInClassList("entry-list-state", list);
        root.EnableInClassList("entry-server-state", state == "servers");
        news.style.display = (list || progressOnly || characterForm) ? DisplayStyle.None : DisplayStyle.Flex;
        root.EnableInClassList("entry-wide", wide);
        root.EnableInClassList("entry-create-state", characterForm);
        // Sign-in states show an account form; login states also include maintenance and startup,
        // which share the login composition.
        var signIn = state == "restored" || state == "google" || state == "manual" || state == "register";
        var login = signIn || state == "maintenance" || state == "startup";
        var newsFailed = FrontDoorNews.HasFailed(source.Owner);
        var cachedNewsAccepted = FrontDoorNews.HasAccepted(source.Owner);
        // News counts as unavailable only when the latest read failed and no cached copy has been
        // accepted; hard sign-in then hides the form behind the news failure.
        var newsUnavailable = newsFailed && !cachedNewsAccepted;
        var hardSignIn = signIn && newsUnavailable;
        var startup = FrontDoorStartup.Get(source.Owner);
        var startupError = state == "startup" && startup.Waiting;
        // The sheet opens for maintenance, startup, registration, and email sign-in of an account
        // not yet known, unless hard sign-in has hidden the form.
        var clarification = state == "maintenance" || state == "startup" || (state == "register" && !hardSignIn)
            || ((state == "google" || state == "manual") && !hardSignIn && source.Form.EmailOpen
                && !source.Form.KnownAccount);
        // Leaving the login composition, or losing the news, closes the full news view and drops
        // any pending focus work.
        if (!login || newsUnavailable)
        {
            if (newsFull)
            {
                newsFocusSchedule?.Pause();
                newsFocusSchedule = null;
                openedNewsRow = null;
                openedNewsRowName = null;
            }
            newsFull = false;
        }
        content.style.display = hardSignIn ? DisplayStyle.None : DisplayStyle.Flex;
        root.EnableInClassList("entry-login-state", login);
        root.EnableInClassList("entry-signin", signIn);
        root.EnableInClassList("entry-sheet-open", clarification);
        root.EnableInClassList("entry-register-state", state == "register");
        root.EnableInClassList("entry-news-full", newsFull);
        root.EnableInClassList("entry-startup-error", startupError);
        root.EnableInClassList("entry-maintenance-state", state == "maintenance");
        NewsRows();
        // The render key includes every flag that changes the built form, so flipping any of them
        // forces a rebuild. Example: in the servers state the key is "servers" followed by the
        // selection key, so choosing another world rebuilds the list.
        var key = state;
        if (state == "worlds" || state == "servers") key += source.SelectionKey;
        if (state == "google" || state == "manual")
            key += source.Form.Method + (source.Form.SessionEnded ? ":ended" : "")
                 + (source.Form.KnownAccount ? ":known" : "")
                 + (source.Form.EmailOpen ? ":email" : "")
                 + (source.Form.SupportVisible && !source.Form.EmailOpen ? ":support" : "")
                 + (source.Form.ContactSupportVisible && !source.Form.EmailOpen ? ":contact" : "")
                 + (!source.Form.EmailOpen && source.Form.LegacySupportPage(source.Owner)
                    ? ":support-page" : "");
        if (key != renderedKey)
        {
            var currentList = content.Q<ScrollView>("server-list");
            // Finds the title of the world whose server list is the one currently selected.
            var nextWorld = state == "servers"
                ? source.Worlds.FirstOrDefault(world => ReferenceEquals(world.servers, source.Servers))?.title : null;
            // The scroll offset is reset unless the servers of the same world are rebuilt; while
            // an earlier restore is still pending, the offset it holds is kept instead of reading
            // the half-built list.
            if (state != "servers" || nextWorld != serverWorldTitle) serverScrollOffset = Vector2.zero;
            else if (currentList != null && cancelServerScrollRestore == null)
                serverScrollOffset = currentList.scrollOffset;
            // Stops any pending restore before the list it watches is removed.
            cancelServerScrollRestore?.Invoke();
            serverWorldTitle = nextWorld;
            renderedKey = key;
            // Everything tied to the old content goes before building: column floors, form state,
            // world rows, bindings and the elements themselves.
            Array.Clear(serverColumnFloors, 0, serverColumnFloors.Length);
            forms.Clear();
            creationForm = null;
            worldRows.Clear();
            localization.Unbind(content);
            content.Clear();
            switch (state)
            {
                case "google": case "manual": forms.Login(content, true); break;
                case "register": forms.Register(content, true); break;
                case "characters": case "create":
                    creationForm = new FrontDoorCharacterCreateForm(source, content, localization);
                    break;
                case "restored": RestoredAccount(); break;
                case "worlds": Worlds(); break;
                case "servers":
                    Servers();
                    RestoreServerScroll();
                    break;
                case "startup": case "loading": Progress(state); break;
                case "maintenance":
                    OwnedLabel(content, "Maintenance", "entry-title entry-heading");
                    var maintenanceMessage = FrontDoorForms.Label(content, "", "entry-maintenance-message", null);
                    maintenanceMessage.name = "entry-maintenance-message";
                    maintenanceMessage.enableRichText = false;
                    localization.Bind(maintenanceMessage, () => FrontDoorMaintenance.Message(source.Owner));
                    var retryStatus = FrontDoorForms.Label(content, "", "entry-status entry-maintenance-status", "entry-maintenance-status");
                    retryStatus.enableRichText = false;
                    localization.Bind(retryStatus, () =>
                    {
                        // The status is hidden while there is neither a retry
                        // message nor a countdown.
                        var statusKey = FrontDoorMaintenance.StatusKey(
                            FrontDoorMaintenance.Pending(source.Owner),
                            FrontDoorMaintenance.Retried(source.Owner));
                        // A null status key means no status text; the fallback caption depends on
                        // which key was returned.
                        var text = statusKey == null ? "" : FrontDoorSource.L(statusKey,
                            statusKey == "ui.frontdoor.maintenance.checking"
                            ? "Checking the login server..." : "The login server is still unavailable. Try again later.");
                        var countdown = FrontDoorMaintenance.RetryIn(source.Owner);
                        // The countdown goes on its own line after any status text, or stands
                        // alone.
                        if (countdown.Length > 0)
                            text = text.Length > 0 ? text + "\n" + countdown : countdown;
                        retryStatus.style.display = string.IsNullOrEmpty(text)
                            ? DisplayStyle.None : DisplayStyle.Flex;
                        return text;
                    });
                    // The maintenance retry also retries the news when it failed and no cached
                    // copy has been accepted.
                    var retry = new Button(() =>
                    {
                        FrontDoorMaintenance.Retry(source.Owner);
                        if (FrontDoorNews.HasFailed(source.Owner)
                            && !FrontDoorNews.HasAccepted(source.Owner))
                            source.Owner.RetryNewsNow();
                    }) { name = "entry-maintenance-retry" };
                    retry.text = "Retry";
                    retry.AddToClassList("entry-button");
                    content.Add(retry);
                    FrontDoorForms.Decorate(retry, true);
                    Owned(retry, "Retry");
                    break;
            }
            // Main buttons are recognized by any of three style classes and collected once per
            // rebuild.
            mainButtons.Clear();
            mainButtons.AddRange(content.Query<Button>().ToList().Where(button =>
                button.ClassListContains("entry-primary")
                || button.ClassListContains("entry-google-main")
                || button.ClassListContains("ll-btn-main")));
            // These lookups renew the references used for status, retry and bar layout; each is
            // null when the new content has no such element.
            formStatus = content.Q<Label>("entry-status");
            maintenanceRetry = content.Q<Button>("entry-maintenance-retry");
            // Only the startup or the loading progress screen has one of these buttons.
            errorRetry = content.Q<Button>("entry-startup-retry") ?? content.Q<Button>("entry-loading-retry");
            // Zero forces the retry and status font sizes to be applied again to the new elements.
            mapRetryScale = loadingErrorScale = 0f;
            barAction = content.Q(null, "entry-resume-action");
            barLinks = content.Q(null, "entry-links");
            // Saved-account cards grow with their text, so a changed height
            // must re-enter layout after rendering.
            if (barAction != null
                && (barAction.ClassListContains("entry-saved-account-action")
                    || barAction.ClassListContains("entry-guest-pair")))
                barAction.RegisterCallback<GeometryChangedEvent>(change =>
                {
                    // Only height changes re-place, because PlaceLogin reads this height for the
                    // bar.
                    if (change.newRect.height != change.oldRect.height) Replace();
                });
            // Links may wrap; re-place once their real geometry is known.
            barLinks?.RegisterCallback<GeometryChangedEvent>(_ => Replace());
            // The status height must be measured before the bar footprint is
            // finalized.
            formStatus?.RegisterCallback<GeometryChangedEvent>(_ => Replace());
            // New content needs its tap targets sized before its first layout.
            FitTapTargets();
            placeDirty = true;
        }
        // First placement with the classes set above; the status handling below can change the
        // bar-status class, so layout runs again later.
        ApplyLayout();
        // The maintenance retry is disabled while a retry is pending.
        maintenanceRetry?.SetEnabled(!FrontDoorMaintenance.Pending(source.Owner));
        if (errorRetry != null)
        {
            // Visibility follows the retained failure state, not elapsed time.
            var visible = ErrorRetryVisible(state, FrontDoorStartup.Get(source.Owner).Waiting,
                FrontDoorLoad.Get(source.Owner).IsError);
            errorRetry.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            errorRetry.SetEnabled(true);
            // Groups as (loading and retry visible) or map load failed. Example: a map load
            // failure in the loading state enlarges the error text even while the retry is hidden.
            var loadingError = state == "loading" && visible || mapLoadFailed;
            var errorTextScale = loadingError ? appliedScale : 0f;
            if (loadingErrorScale != errorTextScale)
            {
                loadingErrorScale = errorTextScale;
                // Example: at scale 0.5 the pixel-derived size is ceil(16 / 0.5) = 32; zero is
                // passed when no loading error shows.
                var once = errorTextScale > 0f ? Mathf.Ceil(LoadingErrorTextPixels / errorTextScale) : 0f;
                MenuTextStyles.SetFontSize(formStatus, 20f, once);
            }
            // Resized only when the scale changed since it was last applied.
            if (mapLoadFailed && appliedScale > 0f && mapRetryScale != appliedScale)
            {
                mapRetryScale = appliedScale;
                errorRetry.style.minHeight = Mathf.Ceil(TapPixels / appliedScale);
                MenuTextStyles.SetFontSize(errorRetry, 20f, Mathf.Ceil(LoadingErrorTextPixels / appliedScale));
            }
        }
        // In the worlds state the marks update only when the world ping version has moved on.
        if (state == "worlds") UpdateWorldMarks();
        forms.Refresh();
        creationForm?.Refresh();
        localization.Refresh();
        FitRefreshButton();
        FitServerColumns();
        uiSmaller.tooltip = FrontDoorSource.L("ui.frontdoor.ui.size.smaller", "Smaller");
        uiBigger.tooltip = FrontDoorSource.L("ui.frontdoor.ui.size.bigger", "Bigger");
        // The UI size buttons stop at MenuMin and at 1.5.
        uiSmaller.SetEnabled(UiScale.Factor > UiScale.MenuMin);
        uiBigger.SetEnabled(UiScale.Factor < 1.5f);
        var status = formStatus;
        if (status != null)
        {
            var accountForm = state == "manual" || state == "google" || state == "register";
            // Account forms show the status as plain cleaned text; other states allow rich text.
            status.enableRichText = !accountForm;
            localization.Bind(status, () => accountForm ? FrontDoorSource.Clean(source.Status) : source.Status);
            status.EnableInClassList("entry-status-error", source.StatusIsError);
            // Shown only when the label's current text is not blank.
            status.style.display = string.IsNullOrWhiteSpace(status.text)
                ? DisplayStyle.None : DisplayStyle.Flex;
        }
        // The status sits in the bottom bar only for sign-in with a visible status, when the form
        // is neither hidden nor in the sheet.
        root.EnableInClassList("entry-bar-status", signIn && !hardSignIn && !clarification
            && status != null && !string.IsNullOrWhiteSpace(status.text));
        var fill = content.Q("entry-progress-fill");
        // Progress is clamped to 0..1 before conversion, so 1.3 shows 100% and -0.2 shows 0%.
        if (fill != null) fill.style.width = Length.Percent(Mathf.Clamp01(source.Progress) * 100f);
        HoldsMenuFilm = !progressOnly && (newsFull || terms || updateVisible);
        updateOverlay.style.display = updateVisible ? DisplayStyle.Flex : DisplayStyle.None;
        updateInstall.style.display = FrontDoorPlayUpdate.ReadyToInstall ? DisplayStyle.Flex : DisplayStyle.None;
        // Later disappears when the update is required, leaving only Update.
        updateLater.style.display = FrontDoorVersion.Required(source.Owner) ? DisplayStyle.None : DisplayStyle.Flex;
        // The terms overlay yields to the update dialog when both apply.
        overlay.style.display = terms && !updateVisible ? DisplayStyle.Flex : DisplayStyle.None;
        // Any dialog or pending confirmation disables the header, rail, news and language control,
        // and an open language menu is closed.
        var appInteraction = !updateVisible && !terms && !source.ConfirmationVisible;
        header.SetEnabled(appInteraction);
        if (language.enabledSelf != appInteraction) language.SetEnabled(appInteraction);
        if (!appInteraction) languageControl.Close();
        rail.SetEnabled(appInteraction);
        news.SetEnabled(appInteraction);
        // Synced without notification so the toggle's change callback does not write the value
        // straight back to the source.
        agree.SetValueWithoutNotify(source.Agreement);
        proceed.SetEnabled(agree.value);
        // The failure box shows whenever the news read failed, even if a cached copy was accepted;
        // the retry inside follows its own rules below.
        newsFailure.style.display = newsFailed ? DisplayStyle.Flex : DisplayStyle.None;
        newsFailure.Q<Label>("entry-news-error").text = FrontDoorNews.FailureText(source.Owner);
        // The startup error and maintenance screens carry their own retry, so
        // the news retry is hidden there.
        newsRetry.style.display = newsUnavailable && (startupError || state == "maintenance") ? DisplayStyle.None : DisplayStyle.Flex;
        // In hard sign-in the news retry takes the primary styling in place of the hidden form.
        newsRetry.EnableInClassList("entry-primary", hardSignIn);
        newsRetry.EnableInClassList("ll-btn-main", hardSignIn);
        // Disabled while a news request is already running.
        newsRetry.SetEnabled(appInteraction && !FrontDoorNews.IsRequesting(source.Owner));
        root.EnableInClassList("entry-news-unavailable", newsUnavailable);
        content.SetEnabled(!hardSignIn);
        // Second placement with the final classes, because the status and news classes set above
        // feed PlaceLogin's flags.
        ApplyLayout();
        // Sign-in main buttons can only be switched off here: each keeps its own enabled state
        // combined with readiness. Outside sign-in the readability check still runs, so the news
        // can be marked as shown.
        if (signIn)
        {
            // Sign-in actions stay disabled until the news has been accepted
            // and the start gate is ready.
            var ready = cachedNewsAccepted && FrontDoorStartGate.Ready();
            foreach (var button in mainButtons)
            {
                VisualElement input = button;
                input.SetEnabled(input.enabledSelf && ready);
            }
        }
        else NewsIsReadable();
    }
    /// <summary>
    /// A restored session counts as a guest when the form used the guest method or the guest
    /// account flag is set.
    /// </summary>
    bool RestoredGuest => source.Form.GuestMethod || GuestAccount.IsGuest;

    /// A guest account carries no recoverable identity, so logging it out
    /// asks for confirmation first; every other session logs out immediately.
    void GuardGuestLogOut(Action logOut)
    {
        if (RestoredGuest) GuestAccount.ConfirmLogOut(source.Owner, logOut);
        else logOut();
    }

    /// Play and log-out actions for a restored account.
    void RestoredAccount()
    {
        // The box gets entry-resume-action, so Refresh picks it up as barAction and PlaceLogin
        // lays it out as a saved-account card; the links box becomes barLinks the same way.
        var primary = FrontDoorForms.Box(content, "entry-actions entry-resume-action entry-saved-account-action", null);
        var action = forms.Direct(primary, new FrontDoorForms.Entry("restored-play", "Play", true), source.Play,
            () => source.CanNavigate);
        action.enableRichText = false;
        action.AddToClassList("entry-first");
        // The binding returns the continue caption and also sets it as the button's tooltip.
        localization.Bind(action, () => action.tooltip = RestoredGuest
            ? GuestAccount.ContinueAsGuest : FrontDoorForms.ContinueCaption(source.RestoredAccount));

        var links = FrontDoorForms.Box(content, "entry-actions entry-links", null);
        // Log out here passes through the guest guard before the source switches account.
        var switchAccount = (VisualElement)forms.Direct(links,
            new FrontDoorForms.Entry("use-another", "Log out", false),
            () => GuardGuestLogOut(source.UseAnotherAccount), () => source.CanNavigate);
        switchAccount.AddToClassList("entry-first");
        // entry-account-switch makes FitTapTargets give this link a full tap height.
        switchAccount.AddToClassList("entry-account-switch");
    }

    /// <summary>
    /// Opens the full news view from a compact row, or from no row when row is null. It refuses
    /// while already open, while the news is disabled or from a disabled row; after Refresh it
    /// schedules focus on the close button.
    /// </summary>
    void OpenNews(VisualElement row)
    {
        if (disposed || newsFull || !news.enabledInHierarchy
            || (row != null && !row.enabledInHierarchy)) return;
        openedNewsRow = row;
        openedNewsRowName = row?.name;
        newsFull = true;
        Refresh();
        ScheduleNewsFocus(newsClose, true);
    }

    /// <summary>
    /// Returns the remembered row while it is still attached directly to the rows container;
    /// otherwise looks up a row with the same name, which NewsRows gives as news-row-&lt;index&gt;,
    /// so a rebuilt row at the same index is found. Null when neither exists.
    /// </summary>
    VisualElement ResolveOpenedNewsRow()
    {
        if (openedNewsRow != null && openedNewsRow.panel != null
            && openedNewsRow.parent == newsRows.contentContainer) return openedNewsRow;
        return string.IsNullOrEmpty(openedNewsRowName) ? null
            : newsRows.Q(openedNewsRowName);
    }

    /// <summary>
    /// Focuses target at once when possible; otherwise polls every scheduler tick until a candidate
    /// is ready, giving up after NewsFocusMaxAttempts ticks, when newsFull no longer matches
    /// expectingFull, or when no row can be resolved. Any earlier schedule is paused first, so only
    /// one poll runs.
    /// </summary>
    void ScheduleNewsFocus(VisualElement target, bool expectingFull)
    {
        newsFocusSchedule?.Pause();
        newsFocusSchedule = null;
        if (disposed || target == null) return;
        // Ready needs the candidate attached to a panel, the relevant container displayed and
        // focusable; the display test checks the close button when focusing into the full view and
        // the rows container when returning.
        bool Ready(VisualElement candidate)
        {
            return candidate != null && candidate.panel != null
                && (expectingFull
                    ? newsClose.resolvedStyle.display != DisplayStyle.None
                    : newsRows.resolvedStyle.display != DisplayStyle.None)
                && candidate.canGrabFocus;
        }
        if (Ready(target))
        {
            target.Focus();
            return;
        }
        // If layout is not settled yet, retry a bounded number of times. The
        // row-name fallback also rebinds across a rebuild.
        var attempts = 0;
        newsFocusSchedule = news.schedule.Execute(() =>
        {
            // The counter is incremented before the test, so the body runs at most
            // NewsFocusMaxAttempts times.
            if (disposed || newsFull != expectingFull || ++attempts > NewsFocusMaxAttempts)
            {
                newsFocusSchedule?.Pause();
                newsFocusSchedule = null;
                return;
            }
            // Each attempt resolves the candidate again, picking up a row rebuilt since the first
            // try.
            var candidate = expectingFull ? newsClose : ResolveOpenedNewsRow();
            if (candidate == null)
            {
                newsFocusSchedule?.Pause();
                newsFocusSchedule = null;
                return;
            }
            if (!Ready(candidate)) return;
            candidate.Focus();
            newsFocusSchedule?.Pause();
            newsFocusSchedule = null;
        }).Every(1);
    }

    /// <summary>
    /// Returns whether the close was handled: true when the full news was open, and also when a key
    /// already closed it in this same frame.
    /// </summary>
    public bool CloseNews()
    {
        // Escape is this layer's back action, but consuming an already-closed
        // view would block the shell's outer back navigation.
        if (!newsFull) return newsClosedByKeyFrame == Time.frameCount;
        newsFull = false;
        Refresh();
        // Focus returns to the row that opened the view once the rows are shown again.
        ScheduleNewsFocus(ResolveOpenedNewsRow(), false);
        return true;
    }

    /// <summary>
    /// Rewrites link tags in the news text before it goes into the body. Tags whose id lacks the
    /// link@ prefix, and web links that are neither wiki nor Discord, stay as written; a wiki link
    /// whose address resolves to nothing is reduced to its cleaned caption; each distinct Discord
    /// address gets one button below the body.
    /// </summary>
    void RefreshNewsBody()
    {
        var value = source.News ?? "";
        // Null news is treated as empty, and unchanged text skips all the work below.
        if (value == displayedNews) return;
        displayedNews = value;
        newsLinkHint.text = "";
        newsLinkHint.RemoveFromClassList("entry-news-hint-visible");
        // Release the bindings of the previous link buttons before replacing them.
        localization.Unbind(newsDiscordLinks);
        newsDiscordLinks.Clear();
        // Ordinal set of Discord addresses that already have a button, so a link repeated in the
        // news produces one button.
        var discordUrls = new HashSet<string>(StringComparer.Ordinal);
        // Wiki links stay inline; Discord links become separate buttons and
        // leave only their caption in the text.
        newsBody.text = FeedLink.Replace(value, match =>
        {
            var id = match.Groups["id"].Value;
            // Only ids with the link@ prefix are treated as web links; other tags are returned
            // untouched.
            if (!id.StartsWith("link@", StringComparison.Ordinal)) return match.Value;
            var url = id.Substring("link@".Length);
            if (FrontDoorNews.IsWikiUrl(url))
            {
                var wikiUrl = FrontDoorNews.ResolveNewsLinkUrl(url);
                // An empty resolution drops the link and keeps the cleaned caption text.
                return string.IsNullOrEmpty(wikiUrl)
                    ? FrontDoorSource.Clean(match.Groups["caption"].Value)
                    : "<link=\"link@" + wikiUrl + "\">"
                      + match.Groups["caption"].Value + "</link>";
            }
            if (!DiscordLinkButton.IsDiscordUrl(url)) return match.Value;
            if (discordUrls.Add(url))
            {
                var discord = new Button(() => Application.OpenURL(url));
                DiscordLinkButton.Decorate(discord, list_of_resourcesDB.instance ?? source.Owner.list_of_resourcesDB);
                newsDiscordLinks.Add(discord);
                var caption = DiscordLinkButton.Caption(discord, "Discord");
                // One particular invite address also gets a localized support tooltip.
                if (url == "https://discord.gg/cyrolin")
                    localization.Bind(caption, () => discord.tooltip = FrontDoorCopy.Text("Discord support"));
            }
            // The Discord link's caption stays in the text without its tag.
            return match.Groups["caption"].Value;
        });
    }

    /// <summary>
    /// Builds up to two or three compact news rows from the parsed feed, rebuilding only when the
    /// expected row count or the resolved feed changed. Each row shows an optional date, a title
    /// and a one-line summary fitted to its width, and opens the full news on click, submit,
    /// Return, KeypadEnter or Space.
    /// </summary>
    void NewsRows()
    {
        // Designs under 800 units tall get two rows and others three; before SetViewport design.y
        // is zero, which counts as tall.
        var expectedRows = design.y > 0f && design.y < 800f ? 2 : 3;
        var usable = FrontDoorNews.Resolve(source.Owner);
        if (expectedRows == renderedRows && usable == renderedFeed) return;
        renderedRows = expectedRows;
        renderedFeed = usable;
        renderedNewsText = source.News;
        // New rows change the placement, so PlaceLogin must run again.
        placeDirty = true;
        newsRows.Clear();
        newsRowTexts.Clear();
        var feed = FrontDoor.NewsParser.Parse(renderedNewsText);
        // Rows are used only when the parse succeeded and at least one entry has a heading, and
        // their count is the smaller of the expected rows and the entries. Example: three expected
        // rows and two entries give two rows.
        var realRows = feed.Success && feed.Entries.Any(entry => !string.IsNullOrWhiteSpace(entry.Heading))
            ? Math.Min(expectedRows, feed.Entries.Count) : 0;
        for (var i = 0; i < realRows; i++)
        {
            var entry = feed.Entries[i];
            var row = FrontDoorForms.Box(newsRows, "entry-news-row", "news-row-" + i);
            // Rows take keyboard focus so they can be opened by key and so focus can return to
            // them after the full view closes.
            row.focusable = true;
            row.tabIndex = 0;
            var copy = FrontDoorForms.Box(row, "entry-news-row-copy", null);
            var head = FrontDoorForms.Box(copy, "entry-news-row-head", null);
            string heading;
            string title;
            SplitHeading(entry.Heading, out heading, out title);
            var dateLabel = heading.Length > 0
                ? FrontDoorForms.Label(head, heading, "entry-news-row-date", null) : null;
            if (dateLabel != null) newsRowTexts.Add(dateLabel);
            var titleLabel = FrontDoorForms.Label(head, title, "entry-news-row-title", null);
            titleLabel.enableRichText = false;
            // Tags are stripped for the tooltip and for fitting, since the title label shows its
            // text with rich text off.
            var plainTitle = System.Text.RegularExpressions.Regex.Replace(title, "<[^>]*>", "").Trim();
            row.tooltip = plainTitle;
            // The title gets the head width minus the date label's width and right margin, fitted
            // again on every head geometry change.
            head.RegisterCallback<GeometryChangedEvent>(_ => FitText(titleLabel, plainTitle,
                head.contentRect.width - (dateLabel == null ? 0f : dateLabel.layout.width
                    + dateLabel.resolvedStyle.marginRight), false));
            newsRowTexts.Add(titleLabel);
            var summary = FrontDoor.NewsParser.Summary(entry.Body);
            var body = FrontDoorForms.Label(copy, summary, "entry-news-row-line", null);
            body.enableRichText = false;
            // The summary is shortened by whole words, the title by characters.
            body.RegisterCallback<GeometryChangedEvent>(_ => FitText(body, summary,
                body.contentRect.width, true));
            newsRowTexts.Add(body);
            // Picking is ignored so clicks on the arrow reach the row.
            var more = FrontDoorForms.Label(row, "›", "entry-news-row-more", null);
            more.pickingMode = PickingMode.Ignore;
            // A compact row opens the full news view.
            row.RegisterCallback<ClickEvent>(_ => OpenNews(row));
            row.RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                OpenNews(row);
                evt.StopPropagation();
            });
            row.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Key presses with Alt, Ctrl or Command are left alone.
                if (evt.altKey || evt.ctrlKey || evt.commandKey) return;
                // Return, KeypadEnter or Space open the row; NavigationSubmit
                // covers controller submit on focused rows.
                if (evt.keyCode != KeyCode.Return
                    && evt.keyCode != KeyCode.KeypadEnter
                    && evt.keyCode != KeyCode.Space) return;
                OpenNews(row);
                evt.StopPropagation();
                evt.PreventDefault();
            });
        }
        // Without parseable entries the raw news text is shown instead of rows.
        root.EnableInClassList("entry-news-raw", realRows == 0);
    }

    /// Game posts use "date - title". The date is split off and reformatted
    /// when it parses; otherwise the heading is kept as the title.
    public static void SplitHeading(string heading, out string date, out string title)
    {
        // Null becomes empty. The date pattern is not anchored, so a date anywhere in the heading
        // is cut out together with the separator after it. A year-first date or a day/month date
        // with a two- or four-digit year is reformatted as day, short month and year in invariant
        // culture; a match that fails all three formats, such as a three-digit year, keeps its raw
        // text. When only the date remains, the date becomes the title.
        heading = heading ?? string.Empty;
        var match = HeadingDate.Match(heading);
        date = string.Empty;
        title = heading;
        if (!match.Success) return;
        var raw = match.Groups[1].Value;
        var culture = CultureInfo.InvariantCulture;
        date = DateTime.TryParseExact(raw, new[] { "yyyy-M-d", "d/M/yyyy", "d/M/yy" }, culture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString("d MMM yyyy", culture) : raw;
        title = heading.Remove(match.Index, match.Length).Trim();
        if (title.Length == 0) { title = date; date = string.Empty; }
    }

    /// <summary>
    /// A year-month-day date with dashes or a day/month/year date with slashes, followed by
    /// optional spaces, an optional colon or dash and more spaces; group 1 holds just the date.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex HeadingDate =
        new System.Text.RegularExpressions.Regex(@"(\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{2,4})\s*[:\-]?\s*");

    /// <summary>
    /// Shortens a label's text until its measured width fits room, and assigns the result only when
    /// it differs; text that fits is restored in full. Word mode drops trailing words and appends "
    /// …"; character mode drops trailing characters, trims spaces and appends "…". At least one
    /// word or character is kept even if still too wide. Example: a too-wide "New season starts
    /// soon" becomes "New season starts …", then "New season …". Room that is zero, negative or NaN
    /// leaves the label unchanged.
    /// </summary>
    static void FitText(Label label, string full, float room, bool words)
    {
        float Width(string value) => label.MeasureTextSize(value, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).x;
        if (!(room > 0f) || float.IsNaN(room)) return;
        var value = full;
        if (Width(value) > room)
        {
            if (words)
            {
                var parts = full.Split(' ');
                var count = parts.Length;
                do { count--; value = string.Join(" ", parts, 0, Math.Max(1, count)) + " …"; }
                while (count > 1 && Width(value) > room);
            }
            else
            {
                var count = full.Length;
                do { count--; value = full.Substring(0, Math.Max(1, count)).TrimEnd() + "…"; }
                while (count > 1 && Width(value) > room);
            }
        }
        if (label.text != value) label.text = value;
    }

    void Replace()
    {
        // Placement is always marked dirty, so a skipped call is picked up by the next
        // ApplyLayout.
        placeDirty = true;
        // Absorb geometry events raised while a placement pass is running.
        if (placing || disposed || appliedLogin != true || !root.ClassListContains("entry-login-state")) return;
        // The try/finally clears the guard even if layout throws.
        placing = true;
        try { ApplyLayout(); }
        finally { placing = false; }
    }

    /// <summary>
    /// Chooses between the ordinary and the login composition. Leaving login moves the logo,
    /// content and version back, clears the inline styles PlaceLogin set and runs SetViewport,
    /// which comes back here with a cleared mode. In login, PlaceLogin runs only when placement is
    /// dirty or the composition flags differ from the last placement.
    /// </summary>
    void ApplyLayout()
    {
        // Nothing can be placed before SetViewport has given the canvas a size.
        if (canvas.x <= 0f) return;
        var login = root.ClassListContains("entry-login-state");
        if (appliedLogin != login)
        {
            if (!login && appliedLogin == true)
            {
                // Move the login elements back and clear the login placement
                // before the ordinary layout is applied.
                rail.Add(logo);
                rail.Add(content);
                root.Insert(2, version);
                version.style.left = StyleKeyword.Null;
                content.style.right = content.style.bottom = content.style.left = StyleKeyword.Null;
                panel.style.scale = StyleKeyword.Null;
                panel.style.transformOrigin = StyleKeyword.Null;
                version.style.display = StyleKeyword.Null;
                foreach (var paired in new[] { logo, news, header })
                {
                    paired.style.top = paired.style.bottom = paired.style.left
                        = paired.style.width = paired.style.height = StyleKeyword.Null;
                }
                news.style.maxHeight = StyleKeyword.Null;
                logo.style.display = StyleKeyword.Null;
                appliedLogin = null;
                SetViewport(safeArea, viewport);
                return;
            }
            // Entering login, or the first decision after a reset, records the mode and forces
            // placement.
            appliedLogin = login;
            placeDirty = true;
        }
        if (!login)
        {
            // Outside login only the news top follows the header height.
            news.style.top = headerHeight;
            return;
        }
        // Re-place only when the composition changed or a measurement is dirty.
        var flags = (root.ClassListContains("entry-sheet-open") ? 1 : 0)
            | (newsFull ? 2 : 0)
            | (root.ClassListContains("entry-bar-status") ? 4 : 0)
            | (root.ClassListContains("entry-news-raw") ? 8 : 0)
            | (root.ClassListContains("entry-news-unavailable") ? 16 : 0)
            | (root.ClassListContains("entry-register-state") ? 32 : 0)
            | (root.ClassListContains("entry-sheet-open")
               && source.Form.LegacySupportPage(source.Owner) ? 64 : 0);
        // Example: an open sheet during registration gives flags 1 | 32 = 33; placement runs again
        // only if that differs from the last value or something marked the layout dirty.
        if (!placeDirty && flags == placedFlags) return;
        placeDirty = false;
        placedFlags = flags;
        PlaceLogin();
    }

    /// <summary>
    /// Lays out the login composition in design units. The panel is sized to the design size and
    /// scaled by designScale / appliedScale from its top-left corner, so it exactly fills the safe
    /// area. Example: a fully safe 1280x720 screen at device scale 1 and factor 1 gives a login
    /// scale of 0.667, a 1920x1080 design and a panel scale of 0.667. The bar and sheet are placed
    /// first, then the bar action and status, then the news column, and the logo last, in the space
    /// the others leave.
    /// </summary>
    void PlaceLogin()
    {
        // The panel and every nested visual share one uniform scale.
        float Size(float value, float fallback) =>
            float.IsNaN(value) || value <= 0f ? fallback : value;
        // The Size helper above substitutes its fallback while a measured size is NaN or not
        // positive, that is before layout; scale is the extra factor on top of the device scale.
        var scale = designScale / appliedScale;
        var cw = design.x;
        var ch = design.y;
        // The first login placement moves the logo to the stage and the version label into the
        // bar; ApplyLayout moves them back when login ends.
        if (logo.parent != loginStage)
        {
            loginStage.Add(logo);
            loginBar.Insert(0, version);
        }
        var sheet = root.ClassListContains("entry-sheet-open");
        StyleLength Inset(float bleed) => sheet
            ? new StyleLength(StyleKeyword.Null) : new StyleLength(bleed);
        // The form content lives in the sheet while it is open and in the bottom bar otherwise.
        var panelParent = sheet ? loginSheet : loginBar;
        if (content.parent != panelParent) panelParent.Add(content);
        // Insets in design units, the top one measured from the safe area's top edge to the top of
        // the screen.
        var left = safeArea.xMin / designScale;
        var right = (viewport.x - safeArea.xMax) / designScale;
        var top = (viewport.y - safeArea.yMax) / designScale;
        var bottom = safeArea.yMin / designScale;
        // The shade rectangle extends past the design area by the insets so it covers the whole
        // screen.
        var shadeArea = new Rect(-left, -top, cw + left + right, ch + top + bottom);
        // Halo regenerates the shared texture only when the design size or the shade area changed.
        shadeHalo.image = Halo(cw, ch, shadeArea);
        if (shadeFloor.image == null) shadeFloor.image = Floor();
        // The panel's top-left is placed at the safe area's top-left in device points; scaling
        // from origin (0,0) keeps that corner fixed.
        panel.style.left = safeArea.xMin / appliedScale;
        panel.style.top = (viewport.y - safeArea.yMax) / appliedScale;
        // Keep this panel's upper-left corner fixed.
        panel.style.translate = new Translate(0f, 0f);
        panel.style.width = cw;
        panel.style.height = ch;
        panel.style.transformOrigin = new TransformOrigin(0f, 0f);
        panel.style.scale = new Scale(new Vector2(scale, scale));
        version.style.right = StyleKeyword.Null;
        version.style.left = 24f + left;
        version.style.bottom = bottom;
        // Chrome in the login panel uses the tap size at the login scale, and the header adds an
        // 8-unit margin.
        var tap = Tap(designScale);
        header.style.minHeight = 0f;
        header.style.height = tap + 8f;
        foreach (var chrome in new Button[] { uiSmaller, uiBigger, updateInstall })
        {
            chrome.style.minWidth = tap;
            chrome.style.height = chrome.style.minHeight = tap;
        }
        languageControl.Layout(designScale);
        FitTapTargets();
        // continueRatio runs from 0 at a design height of 720 or less to 1 at 1080 or more.
        // Example: ch = 900 gives 0.5, a bar of 122, an action width of 600, a links width of 480,
        // rows of 59, a logo of 380 and a logo gap of 34.
        var continueRatio = Mathf.Clamp01((ch - 720f) / 360f);
        var barHeight = Mathf.Round(Mathf.Lerp(112f, 132f, continueRatio));
        var actionWidth = Mathf.Round(Mathf.Lerp(560f, 640f, continueRatio));
        if (!sheet && barAction?.ClassListContains("entry-saved-account-action") == true)
        {
            // Saved-account cards are wider and may grow the bar in height.
            actionWidth = SavedAccountButtonWidth;
            // The bar grows to the card's height plus 24 once the card has been measured.
            if (barAction.layout.height > 0f) barHeight = Mathf.Max(barHeight, barAction.layout.height + 24f);
        }
        else if (!sheet && barAction?.ClassListContains("entry-guest-pair") == true && barAction.layout.height > 0f)
            barHeight = Mathf.Max(barHeight, barAction.layout.height + 24f);
        // The links and news column width is capped at the design width minus 48.
        var linksWidth = Mathf.Min(Mathf.Round(Mathf.Lerp(440f, 520f, continueRatio)), cw - 48f);
        var settlementRowHeight = Mathf.Round(Mathf.Lerp(TapPixels, 64f, continueRatio));
        var register = root.ClassListContains("entry-register-state");
        // Registration gets a wider sheet column.
        var sheetWidth = Mathf.Min(Mathf.Round(register
            ? Mathf.Lerp(740f, NewsReadingWidth, continueRatio)
            : Mathf.Lerp(640f, 820f, continueRatio)), cw - 48f);
        // Example at ratio 0.5: a registration sheet is round(lerp(740, 900)) = 820 wide and other
        // sheets 730, both capped at cw - 48. If the sheet must be squeezed later, registration
        // keeps its width and other sheets retry at 820.
        var responsiveSheetWidth = register ? sheetWidth : 820f;
        var logoHeight = Mathf.Round(Mathf.Lerp(300f, 460f, continueRatio));
        var logoGap = Mathf.Round(Mathf.Lerp(20f, 48f, continueRatio));
        // The small-login class is set for design heights under 900.
        root.EnableInClassList("entry-login-small", ch < NewsReadingWidth);
        // Negative offsets let the bar bleed into the left, right and bottom insets, and its
        // height adds the bottom inset back.
        loginBar.style.left = -left;
        loginBar.style.right = -right;
        loginBar.style.bottom = -bottom;
        loginBar.style.height = barHeight + bottom;
        // In the bar the content is inset to stay inside the safe area; in the sheet the inline
        // insets are cleared.
        content.style.left = Inset(left);
        content.style.right = Inset(right);
        content.style.bottom = Inset(bottom);
        shadeFloor.style.left = shadeArea.x;
        shadeFloor.style.width = shadeArea.width;
        // The floor shade is 260 units tall and ends where the bar begins.
        shadeFloor.style.top = ch - barHeight - 260f;
        shadeFloor.style.height = 260f;
        shadeHalo.style.left = shadeArea.x;
        shadeHalo.style.width = shadeArea.width;
        shadeHalo.style.top = shadeArea.y;
        shadeHalo.style.height = shadeArea.height;
        // Every news row is sized here, including rows that the row count hides further down.
        foreach (var child in newsRows.Children()) child.style.height = settlementRowHeight;
        // The logo animation starts the first time the sheet opens or closes after an earlier
        // placement, and stays on afterwards.
        if (shownSheet.HasValue && shownSheet != sheet) logoAnimates = true;
        shownSheet = sheet;
        // Animation classes are set only when Animate is true, and the general one is turned off
        // in sign-in states.
        root.EnableInClassList("entry-animate", Animate && !root.ClassListContains("entry-signin"));
        root.EnableInClassList("entry-animate-logo", Animate && logoAnimates);
        // right2 is the news column's right edge: a 24-unit margin plus its width.
        var right2 = 24f + linksWidth;
        var accountLeft = (cw - sheetWidth) / 2f;
        var bottomHeight = barHeight + 24f;
        var renderedBottom = ch;
        if (sheet)
        {
            // A centered sheet that overlaps the news column moves just right of it if it still
            // fits 24 units from the right edge; otherwise it shrinks to the responsive width and
            // stays centered. Example: cw 1920 with a 730-wide sheet gives left 595, which clears
            // a column ending at 504 plus 16, so it stays centered.
            if (accountLeft < right2 + 16f)
            {
                if (right2 + 16f + sheetWidth <= cw - 24f) accountLeft = right2 + 16f;
                else
                {
                    sheetWidth = Mathf.Min(responsiveSheetWidth, cw - 48f);
                    accountLeft = (cw - sheetWidth) / 2f;
                }
            }
            // A registration sheet overlapping the news column leaves room for
            // one news row above it.
            var standaloneSheet = register && accountLeft < right2 + 16f;
            // The reserved room is the 34-unit news header, one row with its 8-unit gap, and a
            // 16-unit margin.
            var standaloneBanner = standaloneSheet ? 34f + settlementRowHeight + 8f + 16f : 0f;
            loginSheet.style.maxHeight = register
                ? new StyleLength(ch - 8f - standaloneBanner) : new StyleLength(StyleKeyword.Null);
            loginSheet.style.left = accountLeft;
            loginSheet.style.width = sheetWidth;
            loginSheet.style.height = StyleKeyword.Null;
            // The measured sheet height is kept for when the sheet closes; the previous value
            // stays while unmeasured.
            sheetHeight = Size(loginSheet.layout.height, sheetHeight);
            // Narrow when the sheet's inner width, 64 units less than its width, drops under 640.
            root.EnableInClassList("entry-sheet-narrow", sheetWidth - 64f < 640f);
            // renderedBottom becomes the sheet's top edge, using a height of 300 while the sheet
            // is unmeasured.
            renderedBottom = ch - Size(loginSheet.layout.height, 300f);
            // The version label hides when the sheet's left edge would cover it.
            version.style.display = accountLeft < 24f + Size(version.layout.width, 180f) + 16f
                ? DisplayStyle.None : DisplayStyle.Flex;
            // When the sheet overlaps the news column, the column's bottom rises above the sheet.
            if (accountLeft < right2 + 16f) bottomHeight = ch - renderedBottom + 16f;
        }
        var actionLeft = (cw - actionWidth) / 2f;
        var actionRight = actionLeft + actionWidth;
        // While the sheet is closed it keeps its last open height.
        if (!sheet && sheetHeight > 0f) loginSheet.style.height = sheetHeight;
        // The bar action sits between the version label and the links.
        if (!sheet)
        {
            version.style.display = DisplayStyle.Flex;
            // Hidden or missing links take no room; unmeasured links count as 220 units and the
            // version label as 180.
            var guestLinksWidth = barLinks == null || barLinks.resolvedStyle.display == DisplayStyle.None
                ? 0f : Size(barLinks.layout.width, 220f);
            var guestRight = cw - 48f - guestLinksWidth;
            var guestLeft = 48f + Size(version.layout.width, 180f);
            // The action is pushed left to end before the links and then right to start after the
            // version label. Example: cw 1920 with a 600-wide action gives 660..1260, inside
            // 228..1652 for the default measurements, so nothing moves and the links start at
            // 1284.
            if (actionRight > guestRight)
            {
                actionRight = guestRight;
                actionLeft = actionRight - actionWidth;
            }
            if (actionLeft < guestLeft) actionLeft = guestLeft;
            if (barAction != null)
            {
                barAction.style.left = actionLeft;
                // The action is never narrower than 160 units, even when the clamps above cross.
                barAction.style.width = Mathf.Max(160f, actionRight - actionLeft);
            }
            if (barLinks != null) barLinks.style.left = actionRight + 24f;
        }
        var formBottom = ch;
        // The status sits just above the bar, aligned with the action but kept right of the news
        // column, using a 44-unit height while unmeasured; formBottom becomes its top so the logo
        // stays above it.
        if (formStatus != null && !sheet && root.ClassListContains("entry-bar-status"))
        {
            var statusLeft = Mathf.Max(actionLeft, right2 + 16f);
            var statusWidth = Mathf.Min(actionRight - actionLeft, cw - 24f - statusLeft);
            formStatus.style.left = statusLeft;
            formStatus.style.width = statusWidth;
            const float statusViewportGap = 26f;
            formBottom = ch - barHeight - statusViewportGap - Size(formStatus.layout.height, 44f);
        }
        else if (formStatus != null)
        {
            // Other layouts clear the inline position so the style sheet places the status.
            formStatus.style.left = StyleKeyword.Null;
            formStatus.style.width = StyleKeyword.Null;
        }
        const float newsTop = 34f;
        // A shown failure box adds its height plus an 8-unit gap, counted as 64 while unmeasured.
        var newsFailureHeight = newsFailure.resolvedStyle.display == DisplayStyle.None
            ? 0f : Size(newsFailure.layout.height, 64f) + 8f;
        // closeTop is used as the news column's left edge and closeTopViewport as the top limit of
        // its space.
        var closeTop = 24f;
        var closeTopViewport = 8f;
        var canAlignClose = false;
        // These adjustments need the language button and the header measured first.
        if (language.layout.height > 0f && header.layout.height > 0f)
        {
            var closeBottom = Mathf.Max(language.layout.yMax, header.layout.yMax) + 8f;
            var closeLeftEdge = language.layout.xMax + 8f;
            // When the news column does not fit below the header, it moves up
            // between the language button and the header.
            var closeWidth = header.layout.xMin - 8f - closeLeftEdge;
            // When the space between the bottom and the header is too small for the news header,
            // the failure box and one row, the column moves beside the language button with a top
            // limit of 8 and narrows to the gap; otherwise its top limit is 8 units below the
            // language button or header, whichever ends lower.
            if (!newsFull && ch - bottomHeight - closeBottom < newsTop + newsFailureHeight + settlementRowHeight + 8f
                && closeWidth > 0f)
            {
                closeTop = closeLeftEdge;
                // Compact styling applies when the gap is narrower than the normal column.
                canAlignClose = closeWidth < linksWidth;
                linksWidth = Mathf.Min(linksWidth, closeWidth);
                right2 = closeTop + linksWidth;
            }
            else closeTopViewport = closeBottom;
        }
        // rawB is the space taken at the bottom: the bar, or the sheet when taller.
        var rawB = Mathf.Max(barHeight, ch - renderedBottom);
        news.EnableInClassList("entry-news-compact", canAlignClose);
        news.style.left = closeTop;
        news.style.top = StyleKeyword.Null;
        if (newsFull)
        {
            // The full news view is up to 900 units wide, ends 16 units above rawB and reaches up
            // to the top limit, but at least 84 units from the top.
            news.style.width = Mathf.Min(cw - 48f, NewsReadingWidth);
            news.style.bottom = rawB + 16f;
            news.style.height = ch - rawB - 16f - Mathf.Max(84f, closeTopViewport);
            news.style.maxHeight = StyleKeyword.Null;
        }
        else
        {
            news.style.width = linksWidth;
            news.style.bottom = bottomHeight;
            var expectedRows = design.y < 800f ? 2 : 3;
            // Raw news text gets a fixed height for the expected rows, limited to the space
            // available; otherwise the height follows the content up to the maximum.
            news.style.height = root.ClassListContains("entry-news-raw")
                && !root.ClassListContains("entry-news-unavailable")
                ? new StyleLength(Mathf.Min(newsTop + expectedRows * (settlementRowHeight + 8f),
                    ch - bottomHeight - closeTopViewport))
                : new StyleLength(StyleKeyword.Null);
            news.style.maxHeight = ch - bottomHeight - closeTopViewport;
        }
        // Rows that fit in the column, at least one. Example: ch 1080, bottomHeight 156, a top
        // limit of 80, no failure box and 64-unit rows give floor((1080 - 156 - 80 - 34) / 72) =
        // 11.
        var rows = Mathf.Max(1, Mathf.FloorToInt((ch - bottomHeight
                                                  - closeTopViewport - newsTop - newsFailureHeight)
                                                 / (settlementRowHeight + 8f)));
        var visibleIndex = 0;
        foreach (var child in newsRows.Children())
            child.style.display = visibleIndex++ < rows ? DisplayStyle.Flex : DisplayStyle.None;
        var newsViewportHeight = ch - (newsFull ? rawB + 16f : bottomHeight);
        // Top edge of the news column, estimated with three rows while unmeasured.
        var newsTopEdge = newsViewportHeight - Size(news.layout.height, newsTop + 3f * (settlementRowHeight + 8f));
        // The logo sits above the form and, where they overlap horizontally,
        // above the news column.
        var logoTop = Mathf.Min(formBottom, renderedBottom);
        // The logo width is its height times 678/428; when the centered logo reaches the news
        // column, it also stays above the column's top.
        if (cw / 2f - (logoHeight * 678f / 428f) / 2f < right2 + 16f)
            logoTop = Mathf.Min(logoTop, newsTopEdge);
        var logoMax = logoTop - 16f - logoGap;
        // Above a sheet the logo is limited to 80% of the space over it.
        if (sheet) logoMax = Mathf.Min(logoMax, (renderedBottom - logoGap) * 0.8f);
        // The logo hides in the full news view or when less than 96 units would be left.
        var logoFits = !newsFull && logoMax >= 96f;
        logo.style.display = logoFits ? DisplayStyle.Flex : DisplayStyle.None;
        if (!logoFits) return;
        // Example: a logo height of 380 with 500 units free gives a logo 380 tall and about 602
        // wide, centered and logoGap from the top.
        var requested = Mathf.Min(logoHeight, logoMax);
        var width = requested * 678f / 428f;
        logo.style.height = requested;
        logo.style.width = width;
        logo.style.left = cw / 2f - width / 2f;
        logo.style.top = logoGap;
    }

    /// <summary>
    /// Creates a small clamped, bilinear texture flagged HideAndDontSave, so Unity neither shows it
    /// in the hierarchy nor saves it with a scene; the callers fill its pixels.
    /// </summary>
    static Texture2D NewShade(int width, int height)
    {
        var shade = new Texture2D(width, height, TextureFormat.RGBA32, false);
        shade.wrapMode = TextureWrapMode.Clamp;
        shade.filterMode = FilterMode.Bilinear;
        shade.hideFlags = HideFlags.HideAndDontSave;
        return shade;
    }

    /// <summary>
    /// Builds a 96x64 texture of a soft dark ellipse over the shade area and caches it for all
    /// instances, rebuilding only when the design size or area changes. Each texel maps to a
    /// design-space point relative to the ellipse center; q is the normalized elliptical radius,
    /// and distance an approximate signed distance to the edge along the ray from the center. Alpha
    /// is 120 times a logistic falloff of that distance, so it is 60 at the edge and nears 120
    /// inside.
    /// </summary>
    static Texture2D Halo(float W, float H, Rect area)
    {
        const int width = 96, height = 64;
        const float horizontalSemiAxis = 520f, fade = 110f;
        float Soft(float distance) { return 1f / (1f + Mathf.Exp(1.702f * distance / fade)); }
        var size = new Vector2(W, H);
        if (haloShade != null && haloSize == size && haloArea == area) return haloShade;
        haloSize = size;
        haloArea = area;
        if (haloShade == null) haloShade = NewShade(width, height);
        // Example: H = 1080 gives a vertical center of (669.6 - 260) / 2 = 204.8 and a vertical
        // semi-axis of 464.8; at the center q is 0, distance is -464.8 and alpha rounds to 120.
        var center = (H * 0.62f - 260f) / 2f;
        var b = (H * 0.62f + 260f) / 2f;
        var pixels = new Color32[width * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var px = area.x + (x + .5f) / width * area.width - W / 2f;
            // Texture rows go upward, so y is flipped into design space, where y grows downward.
            var py = area.y + (1f - (y + .5f) / height) * area.height - center;
            var q = Mathf.Sqrt(px * px / (horizontalSemiAxis * horizontalSemiAxis) + py * py / (b * b));
            // At q = 0 the ray length is undefined, so the vertical semi-axis is used instead.
            var distance = (q - 1f) * (q > 0f ? Mathf.Sqrt(px * px + py * py) / q : b);
            pixels[y * width + x] = new Color32(4, 18, 28, (byte)Mathf.RoundToInt(120f * Soft(distance)));
        }
        haloShade.SetPixels32(pixels);
        // Kept readable so a later size change can rewrite the pixels.
        haloShade.Apply(false, false);
        return haloShade;
    }

    /// <summary>
    /// Builds once a 1x64 vertical gradient with alpha 170 at row 0 and 0 at row 63; texture row 0
    /// is the bottom, so the shade is darkest at the bottom of its box. Example: row 32 gets
    /// round(170 × 31/63) = 84. Applying with makeNoLongerReadable drops the CPU copy, as the
    /// gradient is not rewritten.
    /// </summary>
    static Texture2D Floor()
    {
        if (floorShade != null) return floorShade;
        floorShade = NewShade(1, 64);
        var pixels = new Color32[64];
        for (var i = 0; i < 64; i++)
            pixels[i] = new Color32(4, 18, 28, (byte)Mathf.RoundToInt(170f * (1f - i / 63f)));
        floorShade.SetPixels32(pixels);
        floorShade.Apply(false, true);
        return floorShade;
    }
    /// <summary>
    /// Shared by every view; haloSize and haloArea are the inputs the cached halo was last built
    /// for.
    /// </summary>
    static Texture2D haloShade, floorShade;
    static Vector2 haloSize;
    static Rect haloArea;

    /// <summary>
    /// Answers the start gate and, when the answer is yes, marks the news as shown. It needs
    /// accepted news, a visible login composition without terms or update dialog, rows built from
    /// the current feed, every ancestor displayed and fully opaque, and the column's center on
    /// screen. Then the body, if it still holds the text the rows came from, or any compact row
    /// text must overlap the column, be displayed and have a nonzero size.
    /// </summary>
    bool NewsIsReadable()
    {
        if (disposed || !IsVisible || !FrontDoorNews.HasAccepted(source.Owner)
            || !root.ClassListContains("entry-login-state") || source.TermsVisible
            || FrontDoorVersion.Visible(source.Owner) || news.panel == null) return false;
        if (renderedFeed == null || renderedFeed != FrontDoorNews.Resolve(source.Owner)) return false;
        // Opacity below 0.999 counts as hidden, so a fading element is not readable.
        for (var element = news; element != null; element = element.parent)
            if (element.resolvedStyle.display == DisplayStyle.None || element.resolvedStyle.opacity < .999f) return false;
        var bounds = news.worldBound;
        bool Readable(TextElement text)
        {
            if (text == null || string.IsNullOrWhiteSpace(text.text) || !text.worldBound.Overlaps(bounds)) return false;
            // Walks from the text up to the news column; a detached text reaches null and fails.
            for (VisualElement element = text; element != news; element = element.parent)
                if (element == null || element.resolvedStyle.display == DisplayStyle.None
                    || element.resolvedStyle.opacity < .999f) return false;
            return text.worldBound.width > 0f && text.worldBound.height > 0f;
        }
        var screen = root.worldBound;
        if (bounds.width <= 0f || bounds.height <= 0f || !screen.Contains(bounds.center)) return false;
        var readable = displayedNews == renderedNewsText && Readable(newsBody);
        if (!readable)
            foreach (var text in newsRowTexts)
                if (Readable(text)) { readable = true; break; }
        if (readable) FrontDoorNews.MarkShown(source.Owner);
        return readable;
    }

    /// <summary>
    /// Applies the last-played and best marks and the primary styling to compact world rows; the
    /// primary goes to the last played world, or to the best one when none was played. Skipped when
    /// no rows are tracked or the ping version is unchanged.
    /// </summary>
    void UpdateWorldMarks()
    {
        if (worldRows.Count == 0 || worldPingVersion == FrontDoorWorldPing.Version) return;
        worldPingVersion = FrontDoorWorldPing.Version;
        var best = source.BestWorld;
        // The last played world, or else the best one, carries the primary action.
        var target = lastWorld ?? best;
        foreach (var row in worldRows)
        {
            row.Best = ReferenceEquals(row.World, best);
            row.Mark.style.display = row.Best || row.Last ? DisplayStyle.Flex : DisplayStyle.None;
            var current = ReferenceEquals(row.World, target);
            row.Next.EnableInClassList("entry-primary", current);
            row.Next.EnableInClassList("ll-btn-main", current);
        }
    }
    /// <summary>
    /// Last played world among the current rows, set by Worlds.
    /// </summary>
    RemoteData.Worlds lastWorld;

    /// <summary>
    /// Builds the world heading and a scrolling list, or an empty notice, then a footer with Log
    /// out only. Compact rows show the server name when a world has exactly one server, a mark
    /// label and a load value, and are tracked for marks; full rows show rates, the server count
    /// and the end date instead.
    /// </summary>
    void Worlds()
    {
        OwnedLabel(content, "Select a world", "entry-title entry-heading");
        var rows = source.WorldRows.ToArray();
        if (rows.Length == 0) OwnedLabel(content, "No worlds are available.", "entry-empty");
        else
        {
            var compact = FrontDoorSource.CompactWorldRows;
            // Forces UpdateWorldMarks to run for the new rows.
            worldPingVersion = -1;
            lastWorld = rows.FirstOrDefault(source.IsLastWorld);
            var list = new ScrollView(ScrollViewMode.Vertical) { name = "world-list", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            list.AddToClassList("entry-list");
            content.Add(list);
            for (var i = 0; i < rows.Length; i++)
            {
                var world = rows[i];
                var row = FrontDoorForms.Box(list, compact ? "entry-world entry-world-compact" : "entry-world", null);
                var copy = FrontDoorForms.Box(row, "entry-world-copy", null);
                var title = FrontDoorForms.Label(copy, "", "entry-world-name", null);
                localization.Bind(title, () => title.tooltip = FrontDoorSource.WorldText(world, "title", world.title));
                var detail = FrontDoorForms.Label(copy, "", "entry-world-detail", null);
                var only = compact && world.servers?.Count == 1 ? world.servers[0] : null;
                localization.Bind(detail, () => (only == null ? "" : FrontDoorSource.Clean(only.name) + " · ")
                                     + FrontDoorSource.WorldText(world, "description", world.description));
                WorldRow mark = null;
                if (compact)
                {
                    mark = new WorldRow { World = world, Last = ReferenceEquals(world, lastWorld) };
                    // One text element shows both labels when a world is last
                    // played and best at once.
                    var status = mark.Mark = FrontDoorForms.Label(row, "", "entry-world-detail entry-world-mark", "world-mark-" + i);
                    // Example: a world that is both last played and best shows "Last played · Best
                    // for you".
                    localization.Bind(status, () => (mark.Last ? FrontDoorSource.L("ui.frontdoor.world.last", "Last played") : "")
                        + (mark.Last && mark.Best ? " · " : "")
                        + (mark.Best ? FrontDoorSource.L("ui.frontdoor.world.best", "Best for you") : ""));
                    var load = FrontDoorForms.Label(row, "", "entry-world-detail entry-world-value", null);
                    localization.Bind(load, () => only == null ? ""
                        : FrontDoorLoadText.Resolve(only.population));
                }
                else
                {
                    var rates = FrontDoorForms.Label(copy, "", "entry-world-detail", null);
                    // Rates followed by the number of servers, 0 when the world lists none.
                    localization.Bind(rates, () => FrontDoorSource.WorldText(world, "rates", world.rates) + " · "
                                         + string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.world.servers", "{0} servers"),
                                             world.servers?.Count ?? 0));
                    var ends = FrontDoorForms.Label(copy, "", "entry-world-detail", null);
                    localization.Bind(ends, () => FrontDoorSource.WorldText(world, "ends_on", world.ends_on));
                }
                // The Next button's width follows its measured text.
                var action = forms.Direct(row, new FrontDoorForms.Entry("world-" + i, "Next", false),
                    () => source.SelectWorld(world), () => source.CanNavigate);
                action.RegisterCallback<GeometryChangedEvent>(_ => FitWorldAction(action));
                if (mark != null) { mark.Next = action; worldRows.Add(mark); }
            }
            UpdateWorldMarks();
        }
        Footer(false);
    }

    /// <summary>
    /// Builds the server heading, a header row and a scrolling table, or an empty notice, then a
    /// status line with an optional join-next button and a footer with Back, Refresh and Log out.
    /// Each Play button selects its server and refreshes; its enabled state comes from
    /// CanPressServer.
    /// </summary>
    void Servers()
    {
        OwnedLabel(content, "Select a server", "entry-title entry-heading");
        var rows = source.Servers.ToArray();
        if (rows.Length == 0) OwnedLabel(content, "No servers are available.", "entry-empty");
        else
        {
            var header = FrontDoorForms.Box(content, "entry-table-header", null);
            // Column widths are fitted once the header has been measured.
            header.RegisterCallback<GeometryChangedEvent>(_ => FitServerColumns());
            OwnedLabel(header, "Server", "entry-server-name");
            OwnedLabel(header, "Load", "entry-server-value entry-server-load");
            OwnedLabel(header, "Status", "entry-server-value entry-server-status");
            FrontDoorForms.Box(header, "entry-server-play", null);
            var list = new ScrollView(ScrollViewMode.Vertical) { name = "server-list", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            list.AddToClassList("entry-list");
            content.Add(list);
            // Re-fit the columns when the viewport settles.
            list.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => FitServerColumns());
            for (var i = 0; i < rows.Length; i++)
            {
                var _server = rows[i];
                // A per-iteration copy for the row name.
                var index = i;
                var row = FrontDoorForms.Box(list, "entry-server", "server-row-" + index);
                var name = FrontDoorForms.Label(row, "", "entry-server-name", null);
                localization.Bind(name, () => name.tooltip = FrontDoorSource.Clean(_server.name));
                var load = FrontDoorForms.Label(row, "", "entry-server-value entry-server-load", null);
                localization.Bind(load, () => FrontDoorLoadText.Resolve(_server.population));
                var status = FrontDoorForms.Label(row, "", "entry-server-value entry-server-status", null);
                status.enableRichText = true;
                localization.Bind(status, () => source.PingStatus(_server));
                forms.Direct(row, new FrontDoorForms.Entry("server-" + index, "Play", false), () =>
                {
                    source.SelectServer(_server);
                    Refresh();
                }, () => source.CanPressServer(_server));
            }
        }
        // Shows why servers are full or the list failed, with a button to
        // join the next open server when there is one.
        var loadFailed = FrontDoorForms.Label(content, "", "entry-status entry-status-error", "server-list-status");
        loadFailed.enableRichText = false;
        var joinNextRow = FrontDoorForms.Box(content, "entry-actions", null);
        var joinNext = forms.Direct(joinNextRow,
            new FrontDoorForms.Entry("server-next-open", "Play", true),
            () =>
            {
                source.JoinNextOpenServer();
                Refresh();
            }, () => source.NextOpenServer != null);
        // The binding also shows or hides the join-next row. The reason prefers the next open
        // server, then a full refusal, then a failed refresh, and otherwise is empty, which hides
        // the label.
        localization.Bind(loadFailed, () =>
        {
            var next = source.NextOpenServer;
            var combination = next != null ? DisplayStyle.Flex : DisplayStyle.None;
            joinNextRow.style.display = combination;
            joinNext.style.display = combination;
            var reason = next != null ? FrontDoorServerReason.FullNext(next)
                : source.FullRefusal ? FrontDoorServerReason.Full()
                : source.RefreshFailed
                    ? FrontDoorSource.L("ui.frontdoor.server.list.failed", "Could not load the server list. Select Refresh.") : "";
            loadFailed.style.display = string.IsNullOrEmpty(reason) ? DisplayStyle.None : DisplayStyle.Flex;
            return reason;
        });
        Footer(true);
    }

    /// <summary>
    /// Restores the saved server scroll offset once the new list has a real scroll range. Without a
    /// list the offset is cleared; a zero offset needs no restore. Otherwise it watches geometry
    /// changes of the list content and viewport, and each one schedules an attempt that applies the
    /// clamped offset and then unregisters everything through the shared cancel action.
    /// </summary>
    void RestoreServerScroll()
    {
        var list = content.Q<ScrollView>("server-list");
        if (list == null) { serverScrollOffset = Vector2.zero; return; }
        if (serverScrollOffset == Vector2.zero) return;
        IVisualElementScheduledItem restore = null;
        var offset = serverScrollOffset;
        EventCallback<GeometryChangedEvent> changed = null;
        Action cancel = null;
        // Each geometry change replaces the pending attempt, so only the latest one runs.
        changed = _ => { restore?.Pause(); restore = list.schedule.Execute(() =>
        {
            // A disposed view, or a list no longer in the content, gives up.
            if (disposed || list.parent != content)
            {
                cancel();
                return;
            }
            // Waits for a measured viewport and a numeric content height.
            if (list.contentViewport.layout.height <= 0f || float.IsNaN(list.contentContainer.layout.height)) return;
            // Clamp the saved offset to the settled scroll range.
            serverScrollOffset = new Vector2(0f, Mathf.Clamp(offset.y, 0f, Mathf.Max(0f, list.verticalScroller.highValue)));
            list.scrollOffset = serverScrollOffset;
            cancel();
        }); };
        // The scrollable height may not be available until the list content
        // has settled, so the restore waits for its geometry changes.
        cancelServerScrollRestore = cancel = () =>
        {
            // Cancelling pauses the attempt, unregisters both callbacks and clears the shared
            // field, so Refresh sees no restore pending.
            restore?.Pause();
            list.contentContainer.UnregisterCallback(changed);
            list.contentViewport.UnregisterCallback(changed);
            cancelServerScrollRestore = null;
        };
        list.contentContainer.RegisterCallback(changed);
        list.contentViewport.RegisterCallback(changed);
    }

    /// <summary>
    /// With back, for the server list, the row gets Back, Refresh and Log out; without it only Log
    /// out. FitTapTargets finds the Log out button by its name.
    /// </summary>
    void Footer(bool back)
    {
        var row = FrontDoorForms.Box(content, "entry-actions entry-footer-actions", null);
        if (back)
            forms.Direct(row, new FrontDoorForms.Entry("back-worlds", "Back", false), source.Back,
                () => source.CanNavigate).AddToClassList("entry-first");
        if (back)
        {
            // Refresh is disabled while a server refresh is pending.
            var refresh = forms.Direct(row, new FrontDoorForms.Entry("server-refresh", "Refresh", false),
                () => { source.RefreshServers(); Refresh(); },
                () => source.CanNavigate && !source.RefreshPending);
            localization.Bind(refresh, () => refresh.tooltip = FrontDoorSource.L("ui.refresh", "Refresh"));
        }
        forms.Direct(row, new FrontDoorForms.Entry("logout", "Log out", false), source.Logout,
            () => source.CanNavigate);
    }

    /// <summary>
    /// Sizes the Refresh and join-next buttons and their rows to the panel's pixel scale. Example:
    /// scaledPixelsPerPoint 0.5 with text factor 1 gives a 108-point tap size and a font floor of
    /// ceil(16 / 0.5) = 32.
    /// </summary>
    void FitRefreshButton()
    {
        var button = content.Q<Button>("server-refresh");
        if (button == null) return;
        // Touch size and a font-size floor of 20 derived from the panel scale.
        var scale = Mathf.Max(0.01f, root.panel?.scaledPixelsPerPoint ?? 1f);
        var tap = Tap(scale);
        var floor = Mathf.Max(20f, Mathf.Ceil(LoadingErrorTextPixels / scale / UiScale.TextFactor));
        button.style.minWidth = button.style.minHeight = tap;
        button.parent.style.minHeight = tap;
        MenuTextStyles.SetFontSize(button, floor, 0f);
        var next = content.Q<Button>("server-next-open");
        if (next != null)
        {
            next.style.minHeight = tap;
            next.parent.style.minHeight = tap;
            MenuTextStyles.SetFontSize(next, floor, 0f);
        }
    }

    /// <summary>
    /// Builds a progress view: a title, the status label, a track whose fill Refresh widens, and a
    /// retry button for startup or loading.
    /// </summary>
    void Progress(string state)
    {
        var box = FrontDoorForms.Box(content, "entry-progress-content", null);
        var title = FrontDoorForms.Label(box, "", "entry-title", "entry-progress-title");
        localization.Bind(title, () => FrontDoorCopy.Text(
            source.State == "startup" ? "Prepare the game" :
            source.Status == FrontDoorSource.L("ui.loading.map", "Loading Map...") ? "Load the map" : "Connect to the server"));
        FrontDoorForms.Label(box, "", "entry-copy entry-status", "entry-status");
        var track = FrontDoorForms.Box(box, "entry-progress-track", null);
        FrontDoorForms.Box(track, "entry-progress-fill", "entry-progress-fill");

        if (state == "startup")
            ErrorRetry(box, "entry-startup-retry",
                () => FrontDoorStartup.Get(source.Owner).RetryNow());
        else ErrorRetry(box, "entry-loading-retry", () =>
            source.Owner._ServerNetworkManager?.ReturnNow());
    }

    /// <summary>
    /// Creates a Retry button that does nothing after disposal; its caption comes from the given
    /// function or the plain Retry copy.
    /// </summary>
    Button ErrorRetry(VisualElement group, string name, Action retryNow, bool primary = true, Func<string> caption = null)
    {
        // A manual retry resets the start gate before starting a new attempt.
        var retry = new Button(() => { if (!disposed) { FrontDoorStartGate.Reset(); retryNow(); } }) { name = name };
        retry.text = "Retry";
        retry.AddToClassList("entry-button");
        group.Add(retry);
        FrontDoorForms.Decorate(retry, primary);
        localization.Bind(retry, caption ?? (() => FrontDoorCopy.Text("Retry")));
        return retry;
    }

    /// <summary>
    /// The working caption while a news request runs, otherwise Retry.
    /// </summary>
    static string RetryCaption(bool retrying) =>
        retrying ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.retry.working", "Retrying...")
                 : FrontDoorCopy.Text("Retry");

    /// Whether a loading or startup screen shows its Retry button. Visibility
    /// comes from the retained failure state, never a local clock.
    public static bool ErrorRetryVisible(string state, bool startupWaiting, bool loadError) =>
        state == "startup" ? startupWaiting : state == "loading" && loadError;

    /// <summary>
    /// Re-fits the server columns and every Next button in the world list.
    /// </summary>
    void FitTextLayout()
    {
        FitServerColumns();
        var list = content.Q("world-list");
        if (list != null) list.Query<Button>().ForEach(FitWorldAction);
    }

    /// <summary>
    /// Skipped before layout. Example: a 41.3-unit caption with 12 units of padding on each side
    /// gets ceil(65.3) + 6 = 72; the height floor comes from TouchFloor at the panel's pixel scale.
    /// </summary>
    static void FitWorldAction(Button action)
    {
        if (action.layout.width <= 0f) return;
        // The caption is translated at run time, so the width tracks the
        // measured text.
        var text = action.MeasureTextSize(action.text, 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).x;
        action.style.minWidth = Mathf.Ceil(text + action.resolvedStyle.paddingLeft
                                           + action.resolvedStyle.paddingRight) + 6f;
        action.style.minHeight = UiScale.TouchFloor(action.panel?.scaledPixelsPerPoint ?? 1f);
    }

    /// <summary>
    /// Sizes the server table to the panel pixel scale and the widest texts. Rows and Play buttons
    /// get heights from the font and button floors; each value column takes the widest of its
    /// header text and row texts plus 2, but not less than its first measured header width; Play
    /// takes the widest caption plus padding, at least 112. Example at scale 1 with text factor 1:
    /// font floor 24, button floor 64, row height max(80, 68, 40) = 80.
    /// </summary>
    void FitServerColumns()
    {
        var header = content.Q(null, "entry-table-header");
        if (header == null) return;
        // Font and button sizes have floors derived from the panel scale.
        var scale = Mathf.Max(0.01f, root.panel?.scaledPixelsPerPoint ?? 1f);
        var floor = Mathf.Max(24f, Mathf.Ceil(LoadingErrorTextPixels / scale / UiScale.TextFactor));
        var floor2 = Mathf.Max(64f, Mathf.Ceil(48f / scale));
        var lineHeight = Mathf.Max(80f, floor2 + 4f,
            Mathf.Ceil(floor * UiScale.TextFactor * 1.5f) + 4f);
        var rows = content.Query(null, "entry-server").ToList();
        foreach (var row in rows)
        {
            row.style.minHeight = row.style.height = lineHeight;
            foreach (var cell in row.Children().OfType<Label>())
                MenuTextStyles.SetFontSize(cell, floor, 0f);
            var play = row.Q<Button>();
            if (play != null)
            {
                MenuTextStyles.SetFontSize(play, floor, 0f);
                play.style.minHeight = play.style.height = floor2;
                play.style.minWidth = floor2;
            }
        }
        var headers = header.Children().OfType<Label>()
            .Where(l => l.ClassListContains("entry-server-value")).ToArray();
        foreach (var cell in header.Children().OfType<Label>())
            MenuTextStyles.SetFontSize(cell, floor, 0f);
        header.style.minHeight = Mathf.Ceil(floor * UiScale.TextFactor * 1.5f);
        // The value columns are fitted only once both header cells are laid out.
        if (headers.Length != 2) return;
        // Unmeasured, NaN or zero widths stop here until a later geometry pass.
        if (headers.Any(l => !(l.layout.width > 0f))) return;
        for (var column = 0; column < headers.Length; column++)
        {
            // The first measured header width is a floor for the column.
            if (serverColumnFloors[column] <= 0f)
                serverColumnFloors[column] = headers[column].layout.width;
            var width = headers[column].MeasureTextSize(headers[column].text, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).x;
            foreach (var row in rows)
            {
                var values = row.Children().OfType<Label>()
                    .Where(l => l.ClassListContains("entry-server-value")).ToArray();
                if (values.Length == 2)
                    width = Mathf.Max(width, values[column].MeasureTextSize(values[column].text, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).x);
            }
            var fitted = Mathf.Max(serverColumnFloors[column],
                Mathf.Ceil(width) + 2f);
            // Header and rows share the widest measured width.
            headers[column].style.width = fitted;
            foreach (var row in rows)
            {
                var values = row.Children().OfType<Label>()
                    .Where(l => l.ClassListContains("entry-server-value")).ToArray();
                if (values.Length == 2) values[column].style.width = fitted;
            }
        }
        var playWidth = Mathf.Max(112f, floor2);
        foreach (var row in rows)
        {
            var play = row.Q<Button>();
            if (play != null)
            {
                var width = play.MeasureTextSize(play.text, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).x;
                playWidth = Mathf.Max(playWidth, Mathf.Ceil(width + play.resolvedStyle.paddingLeft
                                                            + play.resolvedStyle.paddingRight) + 2f);
            }
        }
        header.Q(null, "entry-server-play").style.width = playWidth;
        // Every row has one Play button from forms.Direct.
        foreach (var row in rows) row.Q<Button>().style.width = playWidth;
        // Align the header's right edge with the rows.
        if (rows.Count > 0 && rows[0].layout.width > 0f)
            header.style.paddingRight = Mathf.Max(header.resolvedStyle.paddingLeft,
                header.worldBound.xMax - rows[0].worldBound.xMax
                + rows[0].resolvedStyle.paddingRight);
    }

    /// <summary>
    /// Binds a caption through FrontDoorCopy so it follows the current language.
    /// </summary>
    void Owned(TextElement label, string caption) => localization.Bind(label, () => FrontDoorCopy.Text(caption));

    /// <summary>
    /// Creates an empty label and binds its caption.
    /// </summary>
    Label OwnedLabel(VisualElement parent, string caption, string css)
    {
        var label = FrontDoorForms.Label(parent, "", css, null);
        Owned(label, caption);
        return label;
    }

    /// <summary>
    /// Releases what the view registered outside itself. The start gate hook is cleared only when
    /// it is still this view's method, since delegate equality compares target and method. disposed
    /// is set before the remaining steps so callbacks they trigger return early; then focus and
    /// scroll work stop, the readiness handler is removed, forms are cleared, localization
    /// disposed, the update overlay leaves the tree, and the source is disposed last.
    /// </summary>
    public void Dispose()
    {
        if (FrontDoorStartGate.CanReadNews == (Func<bool>)NewsIsReadable) FrontDoorStartGate.CanReadNews = null;
        disposed = true;
        newsFocusSchedule?.Pause();
        newsFocusSchedule = null;
        cancelServerScrollRestore?.Invoke();
        FrontDoorPlayUpdate.ReadinessChanged -= Refresh;
        forms.Clear();
        localization.Dispose();
        updateOverlay.RemoveFromHierarchy();
        source.Dispose();
    }
}
