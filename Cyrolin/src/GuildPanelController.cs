/*
 * Runs the guild window built with UI Toolkit. It finds named elements in the UIDocument tree and
 * gives each content area to a tab behaviour on the same GameObject, then switches tabs, labels
 * and icons. Opening first loads guild art behind a spinner. After that the panel is either
 * re-shown from a kept hidden state, if that state is still fresh, or rebuilt in full; Close
 * either hides it as kept or turns its display off. A create-guild overlay binds to the local
 * PlayerGuild for a player without a guild. Layout code sizes the close buttons, title, captions
 * and a paged tab strip from measured text and touch-target size.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Screen = UnityEngine.Screen;

public class GuildPanelController : MonoBehaviour
{
    /// <summary>
    /// The numeric values double as indexes into _tabButtons (see LayoutTabNavigation and
    /// RevealTabPage), so their order must match the array built in CacheTabButtons.
    /// </summary>
    public enum GuildTab
    {
        Dashboard = 0,
        Members = 1,
        Buffs = 2,
        Donations = 3,
        Statistics = 4,
        Achievements = 5,
        Actions = 6,
        Honor = 7,
        ModPanel = 8,
        Logs = 9,
        RecentDeaths = 10
    }

    /// <summary>
    /// Keys are "sprite:&lt;name&gt;" or "item:&lt;id&gt;". Only non-null sprites are stored, so a
    /// sprite that failed to resolve is looked up again on the next call.
    /// </summary>
    private readonly Dictionary<string, Sprite> _guildArtCache = new Dictionary<string, Sprite>();
    /// <summary>
    /// The PlayerGuild the create overlay is bound to. It is null whenever the overlay is unbound,
    /// which makes submit, state refresh and the overlay part of RefreshLanguage do nothing.
    /// </summary>
    private PlayerGuild _createGuild;
    private VisualElement _createOverlay;
    private TextField _createName;
    private TextField _createTag;
    private Button _createDone;
    private Button _createClose;
    private Label _createReply;
    /// <summary>
    /// Repeating 250 ms schedule that re-applies the safe area and requirement values while the
    /// overlay is open. UnbindCreateGuild pauses it and drops it.
    /// </summary>
    private IVisualElementScheduledItem _createViewportSchedule;
    /// <summary>
    /// Typed name and tag survive between openings of the overlay: change handlers write them, and
    /// OpenCreateGuild seeds the fields from them.
    /// </summary>
    private string _createNameValue = string.Empty;
    private string _createTagValue = string.Empty;
    [SerializeField] private UIDocument uiDocument;
    private Assets.SimpleLocalization.LocalizedVisualTree _localization;
    private VisualElement _localizedRoot;

    private VisualElement _root;
    private VisualElement _panelRoot;
    private VisualElement _tabStrip;
    private VisualElement _tabList;
    private VisualElement _tabPager;
    private Button _tabPreviousButton;
    private Button _tabNextButton;
    private Label _tabPageLabel;
    private Button[] _tabButtons;
    private Button _closeButton;

    private Button _dashboardButton;
    private Button _membersButton;
    private Button _buffsButton;
    private Button _donationsButton;
    private Button _statisticsButton;
    private Button _achievementsButton;
    private Button _actionsButton;
    private Button _honorButton;
    private Button _modPanelButton;
    private Button _logsButton;
    private Button _recentDeathsButton;

    private VisualElement _dashboardContent;
    private VisualElement _membersContent;
    private VisualElement _buffsContent;
    private VisualElement _donationsContent;
    private VisualElement _statisticsContent;
    private VisualElement _achievementsContent;
    private VisualElement _actionsContent;
    private VisualElement _honorContent;
    private VisualElement _modPanelContent;
    private VisualElement _logsContent;
    private VisualElement _recentDeathsContent;

    private MonoBehaviour[] _siblingBehaviours;
    private GuildDashboardTab _dashboardTab;
    private GuildMemberListTab _memberListTab;
    private GuildBuffsTab _buffsTab;
    private GuildDonationsTab _donationsTab;
    private GuildStatisticsTab _statisticsTab;
    private GuildAchievementsTab _achievementsTab;
    private GuildActionsTab _actionsTab;
    private GuildHonorTab _honorTab;
    private VisualElement _honorUnreadDot;
    private GuildModPanelTab _modPanelTab;
    private GuildLogsTab _logsTab;
    private GuildRecentDeathsTab _recentDeathsTab;

    /// <summary>
    /// Repeating one-second schedule that calls UpdateRoleClass. StartRoleRefresh replaces it and
    /// StopRoleRefresh pauses it and sets it to null.
    /// </summary>
    private IVisualElementScheduledItem _roleRefreshSchedule;
    private GuildTab _activeTab = GuildTab.Dashboard;
    /// <summary>
    /// _tabsInitialized records that tab controllers were cached, so OpenWithGuildArt skips that
    /// step. _visibilityInitialized makes the initial Close in OnEnable happen only on the first
    /// successful enable.
    /// </summary>
    private bool _tabsInitialized;
    private bool _visibilityInitialized;
    /// <summary>
    /// Number of tab buttons shown per page. It starts at int.MaxValue, so before the first
    /// measured layout ApplyTabPage puts every eligible tab on one page.
    /// </summary>
    private int _tabCapacity = int.MaxValue;
    private VisualElement _responsiveLayoutRoot;
    private VisualElement _closeLayoutRoot;
    private VisualElement _tabStripLayoutRoot;
    private int _tabPage;
    /// <summary>
    /// Extra width added to the tab strip so the pager fits. While it is zero, LayoutTabNavigation
    /// re-samples the strip's base outer and inner widths, so a widened width is never taken as the
    /// base.
    /// </summary>
    private float _tabStripExtraWidth;
    private float _tabStripBaseWidth;
    private float _tabStripBaseInnerWidth;
    /// <summary>
    /// Becomes true only when UpdateRoleClass sees a role of 3 or more. The honor flag starts true
    /// and changes only through SetHonorTabVisible. Both filter EligibleTabButtons.
    /// </summary>
    private bool _modPanelEligible;
    private bool _honorTabEligible = true;
    /// <summary>
    /// Gaps and the minimum pager label width, in panel units, used by the tab capacity and strip
    /// widening arithmetic in LayoutTabNavigation.
    /// </summary>
    private const float TabRowGap = 4f;
    private const float TabPagerGap = 8f;
    private const float TabPageLabelMin = 32f;
    private GuildQuestView _questView;

    internal GuildHonorTab HonorTab => _honorTab;
    internal GuildStatisticsTab StatisticsTab => _statisticsTab;
    internal GuildAchievementsTab AchievementsTab => _achievementsTab;
    internal GuildRecentDeathsTab RecentDeathsTab => _recentDeathsTab;
    internal bool CanSendGuildToWar => _questView != null && _questView.CanSendGuildToWar;
    internal void SendGuildToWar(int id, string name) => _questView?.SendGuildToWar(id, name);
    internal bool QuestHonorVisible => _honorTabEligible;
    /// <summary>
    /// Set by Open and cleared by ReleaseGuildArt, which pairs each GuildArtLoader.Request with one
    /// Release. The version is bumped on every request and release, so a loader callback from an
    /// older request sees a mismatch and returns.
    /// </summary>
    private bool _guildArtRequested;
    private int _guildArtRequestVersion;
    private ArmorySpinnerHelper _guildArtSpinner;
    private VisualElement _guildArtWorkspace;
    /// <summary>
    /// Elements whose guild-art sprites were stripped at Close, mapped to the loaded sprite name.
    /// OpenWithGuildArt puts them back after the art loads again.
    /// </summary>
    private readonly Dictionary<VisualElement, string> _keptArtBindings =
        new Dictionary<VisualElement, string>();
    /// <summary>
    /// The instance whose panel is currently hidden but kept. HideKept sets it and DropKept clears
    /// it only while it still points at this instance. IsBuilt reads it.
    /// </summary>
    private static GuildPanelController kept;
    /// <summary>
    /// _keptReady is set after a full build and cleared when kept state is thrown away. _keptHidden
    /// means the root was hidden through KeptWindow rather than by setting display to none.
    /// </summary>
    private bool _keptReady;
    private bool _keptHidden;
    /// <summary>
    /// Set by a membership event or by CloseIfLeftGuild. Once set, KeptFresh rejects reuse and the
    /// next Open rebuilds.
    /// </summary>
    private bool _changedWhileHidden;
    /// <summary>
    /// Snapshot taken at hide time. KeptReusable compares the current local PlayerGuild and its
    /// guild id against it.
    /// </summary>
    private PlayerGuild _keptGuild;
    private int _keptGuildId;
    private float _keptRefreshedAt;
    /// <summary>
    /// A kept panel older than this many seconds of unscaled time is rebuilt rather than re-shown.
    /// </summary>
    private const float KeptRefreshSeconds = 60f;

    /// <summary>True while the create-guild overlay is shown.</summary>
    public bool IsCreateGuildShown =>
        _createOverlay != null && _createOverlay.style.display == DisplayStyle.Flex;

    /// <summary>Activates the guild panel and opens its create-guild overlay.</summary>
    public static bool TryOpenCreateGuild(ObjectHelper helper)
    {
        // Returns false, without touching anything, when there is no helper, the nickname gate is
        // active or no controller is attached.
        if (helper == null || helper.NicknameGateActive
            || helper.GuildPanelController == null)
        {
            return false;
        }

        var controller = helper.GuildPanelController;
        // Activating an inactive GameObject lets OnEnable cache UI references before
        // OpenCreateGuild queries the tree.
        if (!controller.gameObject.activeSelf)
        {
            controller.gameObject.SetActive(true);
        }

        return controller.OpenCreateGuild(helper);
    }

    /// <summary>
    /// A local player whose PlayerGuildID is 0 gets the create overlay. If there is no PlayerGuild
    /// component, or the overlay fails to open, the normal guild panel opens instead.
    /// </summary>
    public void OpenForPlayer(ObjectHelper helper)
    {
        var playerGuild = helper != null && helper.LocalPlayerObject != null
            ? helper.LocalPlayerObject.GetComponent<PlayerGuild>() : null;
        if (playerGuild != null && playerGuild.PlayerGuildID == 0
            && OpenCreateGuild(helper))
        {
            return;
        }

        Open();
    }

    public bool OpenCreateGuild(ObjectHelper helper)
    {
        // Needs a resolved UI tree and a local player object; otherwise nothing is bound and false
        // is returned.
        if (!TryCacheUiReferences() || helper == null
            || helper.LocalPlayerObject == null)
        {
            return false;
        }

        var pg = helper.LocalPlayerObject.GetComponent<PlayerGuild>();
        var overlay = _root.Q<VisualElement>("guild-create-overlay");
        if (pg == null || overlay == null) return false;

        // Cancel any pending guild art request before binding the overlay.
        ReleaseGuildArt();
        // The art was just released, so stashed bindings would point at sprites that no longer
        // exist. Dropping them keeps RestoreGuildArtBindings from reapplying them.
        _keptArtBindings.Clear();
        // Removes every handler from an earlier binding first, so reopening the overlay never
        // stacks duplicate callbacks or a second schedule.
        UnbindCreateGuild();
        _createGuild = pg;
        _createOverlay = overlay;
        _createName = overlay.Q<TextField>("guild-create-name");
        _createTag = overlay.Q<TextField>("guild-create-tag");
        _createDone = overlay.Q<Button>("guild-create-done");
        _createClose = overlay.Q<Button>("guild-create-close");
        _createReply = overlay.Q<Label>("guild-create-reply");
        // Input limits are 12 characters for the name and 3 for the tag.
        // ApplyCreateGuildLocalization reads this maxLength for its hint: Min(18, 12) gives
        // "3-12".
        _createName.maxLength = 12;
        _createTag.maxLength = 3;
        // Seeding without notify keeps OnCreateNameChanged and OnCreateTagChanged from firing,
        // which would also clear the current server reply.
        _createName.SetValueWithoutNotify(_createNameValue);
        _createTag.SetValueWithoutNotify(_createTagValue);
        _createName.RegisterValueChangedCallback(OnCreateNameChanged);
        _createTag.RegisterValueChangedCallback(OnCreateTagChanged);
        // Registered in the trickle-down phase, so the handler sees the key on the way to the text
        // field, before the field handles it.
        _createName.RegisterCallback<KeyDownEvent>(OnCreateFieldKeyDown, TrickleDown.TrickleDown);
        _createTag.RegisterCallback<KeyDownEvent>(OnCreateFieldKeyDown, TrickleDown.TrickleDown);
        _createDone.clicked += SubmitCreateGuild;
        _createClose.clicked += Close;
        // PlayerGuild pushes create-state changes (reply text, pending flag, submit permission)
        // through this event. UnbindCreateGuild removes the subscription again.
        pg.NewGuildCreateStateChanged += RefreshCreateGuildState;
        ApplyCreateGuildLocalization();
        _createDone.AddToClassList("ll-btn");
        _createDone.AddToClassList("ll-v3-button");
        _createDone.AddToClassList("ll-tab-selected");
        LayoutGuildClose(_createClose);
        var resource = list_of_resourcesDB.instance;
        AtlasIcon.Set(overlay.Q("guild-create-gold"), resource?.getItemIcon(7700), true);
        // Hides the main panel and drops kept state, clearing _keptReady, so the next Open after
        // the overlay does a full rebuild. KeptWindow.Show reverses a kept hide of the shared
        // root.
        SetDisplay(_panelRoot, false);
        DropKept();
        _keptReady = false;
        KeptWindow.Show(_root);
        SetDisplay(overlay, true);
        // Applies the current state and safe area immediately, because the repeating schedule
        // first runs only after its interval.
        RefreshCreateGuildState();
        ApplyCreateGuildSafeArea(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        // Polls requirement values and screen safe area every 250 ms. Otherwise the requirements
        // refresh only through the create-state event.
        _createViewportSchedule = overlay.schedule.Execute(() =>
        {
            ApplyCreateGuildSafeArea(
                Screen.safeArea, new Vector2(Screen.width, Screen.height));
            RefreshCreateGuildRequirements();
        }).Every(250);
        return true;
    }

    /// <summary>
    /// Stores the typed name for the next opening and updates the preview. Clearing the reply
    /// removes an earlier error as soon as the player edits.
    /// </summary>
    private void OnCreateNameChanged(ChangeEvent<string> evt)
    {
        _createNameValue = evt.newValue;
        RefreshCreateGuildPreview();
        ClearCreateInputError();
    }

    private void OnCreateTagChanged(ChangeEvent<string> evt)
    {
        _createTagValue = evt.newValue;
        RefreshCreateGuildPreview();
        ClearCreateInputError();
    }

    private void ClearCreateInputError()
    {
        if (_createGuild != null) _createGuild.ClearNewGuildCreateReply();
    }

    /// <summary>
    /// The tag is shown in brackets and falls back to the localized example, giving "[TAG]" in the
    /// default text. It is bound through GuildUiLocalization, so a language change re-evaluates it.
    /// An empty name shows the name label's text. The empty class styles whichever part is only a
    /// placeholder.
    /// </summary>
    private void RefreshCreateGuildPreview()
    {
        var tag = _createOverlay.Q<Label>("guild-create-preview-tag");
        var name = _createOverlay.Q<Label>("guild-create-preview-name");
        var hasTag = !string.IsNullOrEmpty(_createTag.value);
        var hasName = !string.IsNullOrEmpty(_createName.value);
        GuildUiLocalization.Bind(tag, () =>
            "[" + (hasTag ? _createTag.value
                : GuildUiLocalization.Localize("ui.guild.new.tag.example", "TAG")) + "]");
        name.text = hasName
            ? _createName.value
            : _createOverlay.Q<Label>("guild-create-name-label").text;
        tag.EnableInClassList("guild-create-preview-empty", !hasTag);
        name.EnableInClassList("guild-create-preview-empty", !hasName);
    }

    /// <summary>
    /// Requirement thresholds are level 50 and 100,000 gold. For example, level 42 shows "42 / 50"
    /// as unmet, and 150000 gold shows "150,000" as met in an en-US culture.
    /// </summary>
    private void RefreshCreateGuildRequirements()
    {
        if (_createGuild == null) return;
        SetCreateRequirement("guild-create-level-current",
            _createGuild.NewGuildPlayerLevel + " / " + 50,
            _createGuild.NewGuildPlayerLevel >= 50);
        SetCreateRequirement("guild-create-gold-current",
            _createGuild.NewGuildPlayerGold.ToString(
                "N0", CultureInfo.CurrentCulture),
            _createGuild.NewGuildPlayerGold
                >= 100000L);
    }

    /// <summary>
    /// Both classes are toggled on every call, so exactly one of met and unmet stays on the label.
    /// </summary>
    private void SetCreateRequirement(string id, string text, bool met)
    {
        var label = _createOverlay.Q<Label>(id);
        label.text = text;
        label.EnableInClassList("guild-create-requirement-met", met);
        label.EnableInClassList("guild-create-requirement-unmet", !met);
    }

    /// <summary>
    /// GuildEnterKey.Handle decides whether the key submits. The submit then passes through the
    /// same gate as the Done button.
    /// </summary>
    private void OnCreateFieldKeyDown(KeyDownEvent evt)
    {
        if (GuildEnterKey.Handle(evt, false)) SubmitCreateGuild();
    }

    private void SubmitCreateGuild()
    {
        // The Done button's enabled state, set in RefreshCreateGuildState, is the only gate. While
        // it is disabled, Enter presses are ignored as well.
        if (_createGuild == null || !_createDone.enabledInHierarchy)
        {
            return;
        }

        // Sends the tag first and the name second. The result comes back asynchronously as reply
        // text and pending state through NewGuildCreateStateChanged.
        _createGuild.preCreateNewGuild(_createTag.value, _createName.value);
    }

    private void RefreshCreateGuildState()
    {
        if (_createGuild == null || _createReply == null) return;
        // Removes a newline at the very start of the reply while keeping an optional opening color
        // tag. For example, "<color=red>\nName taken" becomes "<color=red>Name taken".
        _createReply.text = Regex.Replace(
            _createGuild.NewGuildCreateReply, "^(<color=[^>]*>)?\n", "$1");
        // Done is enabled only for a guildless player with no request pending and with the
        // server-side submit permission. The text fields lock while a request is pending or once a
        // guild exists.
        _createDone.SetEnabled(_createGuild.PlayerGuildID == 0
            && !_createGuild.NewGuildCreatePending
            && _createGuild.NewGuildCreateCanSubmit);
        _createName.SetEnabled(!_createGuild.NewGuildCreatePending
            && _createGuild.PlayerGuildID == 0);
        _createTag.SetEnabled(!_createGuild.NewGuildCreatePending
            && _createGuild.PlayerGuildID == 0);
        RefreshCreateGuildRequirements();
    }

    /// <summary>
    /// Writes every overlay text for the current language. RefreshLanguage calls it again when the
    /// language changes while the overlay is bound.
    /// </summary>
    private void ApplyCreateGuildLocalization()
    {
        GuildUiLocalization.SetText(_createOverlay.Q<Label>("guild-create-title"), "ui.guild.new.title", "New Guild");
        GuildUiLocalization.SetText(_createOverlay.Q<Label>("guild-create-name-label"), "ui.guild.new.guild.placeholder", "Guild Name");
        GuildUiLocalization.SetText(_createOverlay.Q<Label>("guild-create-example"), "ui.guild.new.example", "New [TAG] & Name");
        GuildUiLocalization.SetText(_createDone, "ui.done", "Done");
        GuildUiLocalization.SetText(_createOverlay.Q<Label>("guild-create-tag-label"), "ui.guild.new.tag.label", "Tag");
        var requirements = GuildUiLocalization.Localize(
            "ui.guilld.new.requirements", "Required:\nLevel 50 and <color=#FFE95B>100,000 Gold</color>");
        // Size tags are stripped and only the first line is kept. The default text therefore
        // yields just "Required:", because level and price have their own labels.
        _createOverlay.Q<Label>("guild-create-requirements").text =
            Regex.Replace(requirements, "</?size[^>]*>", "").Split('\n')[0];
        _createOverlay.Q<Label>("guild-create-level").text = GuildUiLocalization.Localize("ui.inventory.sort.level", "Level") + " " + 50;
        _createOverlay.Q<Label>("guild-create-price").text = 100000L.ToString("N0", CultureInfo.CurrentCulture);
        // Caps the hinted maximum at 18 and falls back to 18 when the field has no limit
        // (maxLength 0 or less).
        var nameLimit = _createName.maxLength > 0 ? Mathf.Min(18, _createName.maxLength) : 18;
        _createOverlay.Q<Label>("guild-create-name-hint").text = GuildUiLocalization.LocalizeFormat(
            "ui.guild.new.name.hint", "3-{0} letters, numbers or spaces", nameLimit);
        _createOverlay.Q<Label>("guild-create-tag-hint").text = GuildUiLocalization.Localize("ui.guild.new.tag.hint", "3 letters or numbers");
        RefreshCreateGuildPreview();
        _createClose.tooltip = GuildUiLocalization.Localize("ui.cancel", "Cancel");
    }

    /// <summary>
    /// Converts the screen safe area into padding on the overlay, so its content stays clear of
    /// notches and rounded corners.
    /// </summary>
    public void ApplyCreateGuildSafeArea(Rect area, Vector2 viewport)
    {
        ApplySafePadding(_createOverlay, area, viewport);
    }

    /// <summary>
    /// Maps Screen.safeArea from screen pixels into panel units by scaling with the root layout
    /// size over the viewport. For example, a 2400x1080 viewport with a 1200x540 root turns a safe
    /// area at x 100 and width 2200 into x 50 and width 1100. PanelWindowSizing.Place then
    /// positions the panel in that area.
    /// </summary>
    public void ApplyGuildSafeArea(Rect area, Vector2 viewport)
    {
        if (_panelRoot == null || _root == null || viewport.x <= 0f || viewport.y <= 0f)
        {
            return;
        }

        var uiWidth = _root.layout.width;
        var uiHeight = _root.layout.height;
        // Before the first layout pass the root size is NaN or zero, which would produce invalid
        // rectangles, so placement waits for a later call.
        if (!float.IsFinite(uiWidth) || !float.IsFinite(uiHeight)
            || uiWidth <= 0f || uiHeight <= 0f)
        {
            return;
        }

        var panelArea = new Rect(
            area.xMin * uiWidth / viewport.x,
            area.yMin * uiHeight / viewport.y,
            area.width * uiWidth / viewport.x,
            area.height * uiHeight / viewport.y);
        PanelWindowSizing.Place(_panelRoot, panelArea, new Vector2(uiWidth, uiHeight));
    }

    /// <summary>
    /// Screen.safeArea has its origin at the bottom left while UI Toolkit padding is top-based. The
    /// top inset is therefore the gap from yMax to the viewport top, and the bottom inset is yMin.
    /// For example, a 1080 px viewport with yMax 1000 and a 540-unit root gives a top padding of 80
    /// × 540 / 1080 = 40.
    /// </summary>
    private void ApplySafePadding(VisualElement element, Rect area, Vector2 viewport)
    {
        if (element == null || viewport.x <= 0f || viewport.y <= 0f) return;
        var uiWidth = _root.resolvedStyle.width;
        var uiHeight = _root.resolvedStyle.height;
        if (uiWidth <= 0f || uiHeight <= 0f || float.IsNaN(uiWidth) || float.IsNaN(uiHeight)) return;
        // Negative insets are clamped to zero, so a safe area larger than the viewport adds no
        // padding.
        element.style.paddingLeft = Mathf.Max(0f, area.xMin) * uiWidth / viewport.x;
        element.style.paddingRight = Mathf.Max(0f, viewport.x - area.xMax) * uiWidth / viewport.x;
        element.style.paddingTop = Mathf.Max(0f, viewport.y - area.yMax) * uiHeight / viewport.y;
        element.style.paddingBottom = Mathf.Max(0f, area.yMin) * uiHeight / viewport.y;
    }

    /// <summary>
    /// Hides the overlay and releases every binding. The typed values in the _create*Value fields
    /// are kept for the next opening.
    /// </summary>
    private void CloseCreateGuild()
    {
        SetDisplay(_createOverlay, false);
        UnbindCreateGuild();
    }

    /// <summary>
    /// Reverses each subscription made in OpenCreateGuild. Every step is null-guarded, so with
    /// nothing bound the call only hides the overlay. Element references stay cached until the next
    /// OpenCreateGuild replaces them.
    /// </summary>
    private void UnbindCreateGuild()
    {
        SetDisplay(_createOverlay, false);
        _createViewportSchedule?.Pause();
        _createViewportSchedule = null;
        if (_createGuild != null)
        {
            _createGuild.NewGuildCreateStateChanged -= RefreshCreateGuildState;
        }
        if (_createName != null)
        {
            _createName.UnregisterValueChangedCallback(OnCreateNameChanged);
        }
        if (_createTag != null)
        {
            _createTag.UnregisterValueChangedCallback(OnCreateTagChanged);
        }
        _createName?.UnregisterCallback<KeyDownEvent>(OnCreateFieldKeyDown, TrickleDown.TrickleDown);
        _createTag?.UnregisterCallback<KeyDownEvent>(OnCreateFieldKeyDown, TrickleDown.TrickleDown);
        if (_createDone != null)
        {
            _createDone.clicked -= SubmitCreateGuild;
        }
        if (_createClose != null)
        {
            _createClose.clicked -= Close;
        }
        _createGuild = null;
    }

    /// <summary>
    /// True only while some instance is hidden as kept and still fresh: same guild, no membership
    /// change and under 60 seconds since it was built.
    /// </summary>
    public static bool IsBuilt => kept != null && kept.KeptFresh();

    private void Awake()
    {
        // Falls back to a UIDocument on the same GameObject when none is assigned in the
        // inspector.
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }
    }

    /// <summary>
    /// Setup order matters: references, icons and localization must exist before tab controllers
    /// are found and given their content roots, and callbacks are wired last. Honor and deaths
    /// start hidden. If the tree cannot be resolved, nothing else runs.
    /// </summary>
    private void OnEnable()
    {
        if (!TryCacheUiReferences()) return;
        ApplyGuildArtIcons();
        ApplyLocalization();
        CacheTabControllers();
        InitializeTabControllers();
        SetHonorAndDeathsHidden(true);
        RegisterUiCallbacks();
        _tabsInitialized = true;
        StartRoleRefresh();
        UpdateRoleClass();

        // Only the first successful enable forces the panel closed. Later re-enables leave its
        // display as it is.
        if (_visibilityInitialized) return;
        Close();
        _visibilityInitialized = true;
    }

    /// <summary>
    /// Tears down everything OnEnable and the open paths set up. If the panel was kept hidden, the
    /// root is shown again to undo HideKept's KeptWindow.Hide before kept state is dropped. Passing
    /// null to the Bind*Layout methods unregisters their geometry callbacks.
    /// </summary>
    private void OnDisable()
    {
        SetDisplay(_panelRoot, false);
        SetHonorAndDeathsHidden(true);
        ReleaseGuildArt();
        _keptArtBindings.Clear();
        if (_keptHidden && _root != null) KeptWindow.Show(_root);
        DropKept();
        _keptReady = false;
        _modPanelTab?.HideColorPicker();
        StopRoleRefresh();
        UnregisterUiCallbacks();
        UnbindCreateGuild();
        BindCloseLayout(null);
        BindTabStripLayout(null);
        _questView?.Pause();
    }

    /// <summary>
    /// Opening is two-phase: a spinner shows now, and the real build happens in the loader
    /// callback. A second Open while a request is outstanding returns early.
    /// </summary>
    public void Open()
    {
        if (_guildArtRequested || !TryCacheUiReferences()) return;
        _guildArtRequested = true;
        // The captured version lets the callback detect that ReleaseGuildArt or a newer request
        // came in between. The `this == null` test catches a destroyed component.
        var version = ++_guildArtRequestVersion;
        CloseCreateGuild();
        ShowGuildArtSpinner();
        GuildArtLoader.Request(ready =>
        {
            if (this == null || version != _guildArtRequestVersion) return;
            // A failed load closes the panel instead of showing it without art.
            if (!ready)
            {
                Close();
                return;
            }

            _guildArtSpinner.StopFeedback();
            _guildArtWorkspace?.RemoveFromClassList("guild-art-hidden");
            OpenWithGuildArt();
        });
    }

    // Covers the panel with a spinner until the guild art is loaded.
    private void ShowGuildArtSpinner()
    {
        var overlay = _panelRoot.Q("guild-art-spinner");
        // The overlay is created once and reused. PickingMode.Ignore keeps it from taking pointer
        // events itself.
        if (overlay == null)
        {
            overlay = new VisualElement
            {
                name = "guild-art-spinner",
                pickingMode = PickingMode.Ignore
            };
            overlay.AddToClassList("ll-spinner-overlay");
            var icon = new VisualElement
            {
                name = "guild-art-spinner-icon",
                pickingMode = PickingMode.Ignore
            };
            icon.AddToClassList("ll-spinner-icon");
            overlay.Add(icon);
            _panelRoot.Add(overlay);
        }

        _guildArtSpinner = new ArmorySpinnerHelper(
            overlay, null, overlay.Q("guild-art-spinner-icon"), null);
        _guildArtSpinner.ConfigureFeedback(this, gameObject.scene.name);
        // If loading takes too long, the spinner's timeout closes the panel.
        _guildArtSpinner.TimedOut = Close;
        _guildArtWorkspace = _panelRoot.Q("Guild/Workspace");
        // Hides the workspace until the art arrives. The load callback or ReleaseGuildArt removes
        // the class again.
        _guildArtWorkspace?.AddToClassList("guild-art-hidden");
        KeptWindow.Show(_root);
        // The panel is placed and shown now, so the spinner is visible while the art loads.
        ApplyGuildSafeArea(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        SetDisplay(_panelRoot, true);
        _guildArtSpinner.StartFeedback(null);
    }

    /// <summary>
    /// Does nothing unless a request is outstanding, so Release runs once per Request. The version
    /// bump makes a still-pending load callback return.
    /// </summary>
    private void ReleaseGuildArt()
    {
        if (!_guildArtRequested) return;
        _guildArtRequested = false;
        _guildArtRequestVersion++;
        _guildArtSpinner?.StopFeedback();
        _guildArtWorkspace?.RemoveFromClassList("guild-art-hidden");
        GuildArtLoader.Release();
    }

    private void StashGuildArtBindings(VisualElement element)
    {
        // Remember each loaded sprite by name and clear it from the element.
        var name = GuildArtLoader.LoadedName(element is Image img
            ? img.sprite : element.style.backgroundImage.value.sprite);
        if (name != null)
        {
            _keptArtBindings[element] = name;
            if (element is Image image) image.sprite = null;
            else element.style.backgroundImage = StyleKeyword.None;
        }

        foreach (var child in element.Children())
        {
            StashGuildArtBindings(child);
        }
    }

    /// <summary>
    /// Runs after art has loaded again and looks up each stashed name in the fresh load. Elements
    /// no longer attached to a panel are skipped, and the map is cleared either way.
    /// </summary>
    private void RestoreGuildArtBindings()
    {
        foreach (var binding in _keptArtBindings)
        {
            if (binding.Key.panel == null) continue;
            var sprite = GuildArtLoader.GetSprite(binding.Value);
            // Restore only where no sprite has been set in the meantime.
            if (binding.Key is Image image)
            {
                if (image.sprite == null) image.sprite = sprite;
            }
            else if (binding.Key.style.backgroundImage.value.sprite == null)
            {
                AtlasIcon.Set(binding.Key, sprite, true);
            }
        }
        _keptArtBindings.Clear();
    }

    /// <summary>
    /// A fresh kept panel is simply re-shown. Otherwise a full rebuild runs: text and icons,
    /// callbacks, tab controllers, re-binding of the tab content, role classes, then the last
    /// active tab. Layout runs after the panel is displayed so measurements use real geometry.
    /// </summary>
    private void OpenWithGuildArt()
    {
        RestoreGuildArtBindings();
        if (TryReshowKept()) return;
        CloseCreateGuild();
        DropKept();
        KeptWindow.Show(_root);
        ApplyGuildArtIcons();
        ApplyLocalization();
        RegisterUiCallbacks();
        // Covers opening before any successful OnEnable: controllers are cached here once, and the
        // initial close in OnEnable is skipped.
        if (!_tabsInitialized)
        {
            CacheTabControllers();
            _tabsInitialized = true;
            _visibilityInitialized = true;
        }

        InitializeTabControllers();
        ForceRebindAllTabs();
        if (_roleRefreshSchedule == null)
        {
            StartRoleRefresh();
        }

        UpdateRoleClass();
        SelectTab(_activeTab);
        SetDisplay(_panelRoot, true);
        SetHonorAndDeathsHidden(false);
        ApplyGuildSafeArea(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        LayoutGuildClose(_closeButton);
        LayoutTabNavigation();
        // Starts the 60-second freshness window that KeptFresh measures with unscaled time.
        _keptReady = true;
        _keptRefreshedAt = Time.unscaledTime;
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildPanelController][Open] guild_panel_opened source=uitoolkit");
    }

    /// <summary>
    /// Closes popups and the overlay, then stashes art and releases it. A built, visible panel is
    /// hidden as kept instead of turned off, so a quick reopen can reuse it. In any other state,
    /// display is simply set to none.
    /// </summary>
    public void Close()
    {
        _modPanelTab?.HideColorPicker();
        CloseCreateGuild();
        _memberListTab?.CloseMemberPopup();
        // Stash before releasing, or the tree keeps sprites of the released art.
        if (_guildArtRequested && GuildArtLoader.IsLoaded && _panelRoot != null)
        {
            StashGuildArtBindings(_panelRoot);
        }
        ReleaseGuildArt();
        // When already hidden as kept, the root is hidden again and the rest is skipped, so kept
        // state survives.
        if (_keptHidden) KeptWindow.Hide(_root);
        if (_keptHidden) return;
        if (_keptReady && !_keptHidden && _panelRoot != null && _root != null
            && _panelRoot.style.display == DisplayStyle.Flex)
        {
            HideKept();
            return;
        }
        SetHonorAndDeathsHidden(true);
        if (TryCacheUiReferences())
        {
            SetDisplay(_panelRoot, false);
        }
    }

    /// <summary>
    /// Counts as shown only after art has loaded, while not kept hidden and with the panel
    /// displayed. Update uses this to decide whether scale changes need relayout.
    /// </summary>
    public bool IsShown =>
        _panelRoot != null && _guildArtRequested && GuildArtLoader.IsLoaded
        && !_keptHidden && _panelRoot.style.display == DisplayStyle.Flex;

    /// <summary>
    /// For example, a panel hidden at t=100 s is re-shown by Open at t=150 s, but rebuilt at t=170
    /// s because 70 is not under 60.
    /// </summary>
    private bool KeptFresh() =>
        KeptReusable()
        && !_changedWhileHidden
        && Time.unscaledTime - _keptRefreshedAt < KeptRefreshSeconds;

    /// <summary>
    /// Reuse needs the root still attached to a panel, an active GameObject, the same PlayerGuild
    /// instance as at hide time and the same non-zero guild id.
    /// </summary>
    private bool KeptReusable()
    {
        if (!_keptHidden || _panelRoot == null || _root == null
            || _root.panel == null || !gameObject.activeInHierarchy)
        {
            return false;
        }
        var guild = GetLocalPlayerGuild();
        return guild != null && guild == _keptGuild && _keptGuildId != 0
               && guild.PlayerGuildID == _keptGuildId;
    }

    /// <summary>
    /// Records the guild and id, watches membership changes, then suspends periodic work and tab
    /// panels before hiding the root through KeptWindow. Blurring first keeps a hidden text field
    /// from holding keyboard focus.
    /// </summary>
    private void HideKept()
    {
        var guild = GetLocalPlayerGuild();
        _keptGuild = guild;
        _keptGuildId = guild != null ? guild.PlayerGuildID : 0;
        _changedWhileHidden = false;
        if (guild != null)
        {
            guild.GuildMembershipStateChanged += MarkChangedWhileHidden;
        }
        _root.panel?.focusController?.focusedElement?.Blur();
        StopRoleRefresh();
        _questView?.Suspend();
        _dashboardTab?.SetPanelHidden(true);
        _memberListTab?.SetPanelHidden(true);
        _donationsTab?.SetPanelHidden(true);
        SetHonorAndDeathsHidden(true);
        _keptHidden = true;
        kept = this;
        KeptWindow.Hide(_root);
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildPanelController][HideKept] guild_panel_hidden kept=true");
    }

    /// <summary>
    /// Honor and recent deaths are hidden and shown together everywhere the panel changes
    /// visibility.
    /// </summary>
    private void SetHonorAndDeathsHidden(bool hidden)
    {
        _honorTab?.SetPanelHidden(hidden);
        _recentDeathsTab?.SetPanelHidden(hidden);
    }

    // A membership change while hidden makes the kept panel stale.
    private void MarkChangedWhileHidden() => _changedWhileHidden = true;

    /// <summary>
    /// DropKept clears the kept flags and unsubscribes before showing, then restarts what HideKept
    /// stopped. Safe area and scale layout are reapplied because the screen may have changed while
    /// hidden.
    /// </summary>
    private bool TryReshowKept()
    {
        if (!KeptFresh()) return false;
        DropKept();
        KeptWindow.Show(_root);
        _questView?.Resume();
        _dashboardTab?.SetPanelHidden(false);
        _memberListTab?.SetPanelHidden(false);
        _donationsTab?.SetPanelHidden(false);
        SetHonorAndDeathsHidden(false);
        StartRoleRefresh();
        UpdateRoleClass();
        ApplyGuildSafeArea(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        RefreshScaleLayout();
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildPanelController][Open] guild_panel_opened source=kept");
        return true;
    }

    /// <summary>
    /// Unsubscribes from the guild captured at hide time and resets every kept field. The static
    /// pointer is cleared only while it still names this instance.
    /// </summary>
    private void DropKept()
    {
        if (_keptGuild != null)
        {
            _keptGuild.GuildMembershipStateChanged -= MarkChangedWhileHidden;
        }
        _keptGuild = null;
        _keptGuildId = 0;
        _keptHidden = false;
        _changedWhileHidden = false;
        if (kept == this) kept = null;
    }

    /// <summary>
    /// Last seen UiScale values. They start at zero, so the first Update records the current ones
    /// and relays out only if the panel is shown.
    /// </summary>
    private float _seenFactor;
    private float _seenTextFactor;

    /// <summary>
    /// Scale changes are detected by polling each frame, and the Escape key is read here too.
    /// </summary>
    private void Update()
    {
        var factor = UiScale.Factor;
        var text = UiScale.TextFactor;
        if (factor != _seenFactor || text != _seenTextFactor)
        {
            _seenFactor = factor;
            _seenTextFactor = text;
            if (IsShown) RefreshScaleLayout();
        }

        if (Input.GetKeyDown(KeyCode.Escape)) HandleEscape();
    }

    private void HandleEscape()
    {
        // Escape is handled only while an art request is outstanding, and only if MenuEscape
        // grants this window the press at the Window layer.
        if (!_guildArtRequested || !MenuEscape.MayTakeBack
            || !MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            return;
        }

        // Overlay before panel: close only the member popup.
        if (_memberListTab != null && _memberListTab.IsMemberPopupShown)
        {
            _memberListTab.CloseMemberPopup();
            _questView?.FocusSelectedMember();
            Input.ResetInputAxes();
            return;
        }

        Close();
    }

    /// <summary>
    /// While negative, TouchDpi uses Screen.dpi.
    /// </summary>
    private float _captureDpi = -1f;

    /// <summary>
    /// Re-runs every size that depends on UI scale: both close buttons, the tab navigation and the
    /// quest view's touch units.
    /// </summary>
    private void RefreshScaleLayout()
    {
        LayoutGuildClose(_closeButton);
        LayoutGuildClose(_createClose);
        LayoutTabNavigation();
        _questView?.RefreshTouchUnits();
    }

    /// <summary>
    /// Public entry point for tab switching that makes sure references exist first. It does not
    /// open the panel.
    /// </summary>
    public void SwitchTab(GuildTab tab)
    {
        if (!TryCacheUiReferences())
        {
            return;
        }

        SelectTab(tab);
    }

    /// <summary>
    /// Re-queries every element on each call, so it also picks up a rebuilt tree. The quest view is
    /// recreated only when the panel root changes, pausing the old one. Localization and title
    /// callbacks are set up once per root object, disposing the previous tree. Returns whether the
    /// guild-panel element exists.
    /// </summary>
    private bool TryCacheUiReferences()
    {
        if (uiDocument == null)
        {
            LogWarning("TryCacheUiReferences", "UIDocument is missing.");
            return false;
        }

        _root = uiDocument.rootVisualElement;
        if (_root == null)
        {
            LogWarning("TryCacheUiReferences", "UIDocument root is null.");
            return false;
        }
        ChatPanelController.EnsureEmojiFallbacks(uiDocument.panelSettings);
        _panelRoot = QSafe<VisualElement>("guild-panel");
        BindResponsiveLayout(_panelRoot);
        BindCloseLayout(_root);
        // The tab strip is found by class, not by name, so it gets no missing-element warning.
        _tabStrip = _root.Q<VisualElement>(null, "guild-tab-strip");
        _tabList = QSafe<VisualElement>("guild-tab-list");
        _tabPager = QSafe<VisualElement>("guild-tab-pager");
        _tabPreviousButton = QSafe<Button>("guild-tab-prev");
        _tabNextButton = QSafe<Button>("guild-tab-next");
        _tabPageLabel = QSafe<Label>("guild-tab-page");
        _closeButton = QSafe<Button>("guild-close-btn");
        CacheTabButtons();
        BindTabStripLayout(_tabStrip);
        CacheContentRoots();
        // The quest view takes GetLocalPlayerGuild as a delegate, so it always reads the current
        // local player.
        if (_questView == null || _questView.Root != _panelRoot)
        {
            _questView?.Pause();
            _questView = new GuildQuestView(
                _panelRoot, this, GetLocalPlayerGuild);
        }
        _questView.Resume();
        // The same root was already localized, so the callbacks below are already registered.
        if (ReferenceEquals(_localizedRoot, _root))
        {
            return _panelRoot != null;
        }

        _localization?.Dispose();
        _localizedRoot = _root;
        _localization = new Assets.SimpleLocalization.LocalizedVisualTree(
            _root, RefreshLanguage);
        GuildUiLocalization.RegisterTree(_root, _localization);
        _root.Q<Label>("guild-panel-title")?.RegisterCallback<GeometryChangedEvent>(
            OnGuildTitleGeometryChanged, TrickleDown.NoTrickleDown);
        PanelWindowSizing.HeaderHelp(_root.Q<Label>("guild-panel-title"), "tutorial_guild");
        var summary = _root.Q(null, "dashboard-summary-column");
        // Without the dashboard summary column the caption hooks are skipped, but the result still
        // depends only on the panel root.
        if (summary == null) return _panelRoot != null;
        // Re-measure the dashboard captions whenever their geometry changes.
        summary.Query<Label>(null, "ll-stat-card__label").ForEach(label =>
            label.RegisterCallback<GeometryChangedEvent>(
                _ => LayoutDashboardCaptions(), TrickleDown.NoTrickleDown));
        return _panelRoot != null;
    }

    /// <summary>
    /// Moves the geometry callback from the previous panel element to the new one. The same element
    /// leaves things as they are, and null only unregisters.
    /// </summary>
    private void BindResponsiveLayout(VisualElement panel)
    {
        if (_responsiveLayoutRoot == panel)
        {
            return;
        }

        if (_responsiveLayoutRoot != null)
        {
            _responsiveLayoutRoot.UnregisterCallback<GeometryChangedEvent>(
                OnPanelGeometryChanged, TrickleDown.NoTrickleDown);
        }

        _responsiveLayoutRoot = panel;
        if (_responsiveLayoutRoot == null)
        {
            return;
        }

        _responsiveLayoutRoot.RegisterCallback<GeometryChangedEvent>(
            OnPanelGeometryChanged, TrickleDown.NoTrickleDown);
        ApplyResponsiveLayout(_responsiveLayoutRoot.layout.width);
    }

    private void OnPanelGeometryChanged(GeometryChangedEvent evt)
    {
        ApplyResponsiveLayout(evt.newRect.width);
    }

    /// <summary>
    /// Moves the root geometry callback. It also removes the header callbacks that LayoutGuildClose
    /// registers, and the next LayoutGuildClose adds them back.
    /// </summary>
    private void BindCloseLayout(VisualElement root)
    {
        if (_closeLayoutRoot == root) return;
        _closeLayoutRoot?.UnregisterCallback<GeometryChangedEvent>(
            OnRootGeometryChanged, TrickleDown.NoTrickleDown);
        _closeButton?.parent?.UnregisterCallback<GeometryChangedEvent>(
            OnCloseHeaderGeometryChanged, TrickleDown.NoTrickleDown);
        _createClose?.parent?.UnregisterCallback<GeometryChangedEvent>(
            OnCloseHeaderGeometryChanged, TrickleDown.NoTrickleDown);
        _closeLayoutRoot = root;
        _closeLayoutRoot?.RegisterCallback<GeometryChangedEvent>(
            OnRootGeometryChanged, TrickleDown.NoTrickleDown);
    }

    private void OnGuildTitleGeometryChanged(GeometryChangedEvent evt)
    {
        LayoutGuildTitle();
    }

    /// <summary>
    /// Sets the title's minimum height to its measured text height plus vertical padding and
    /// border, rounded up. For example, text 31.2 high with padding 4+4 and border 1+1 gives
    /// ceil(41.2) = 42. `!(fontSize &gt; 0)` also rejects NaN before styles resolve.
    /// </summary>
    private void LayoutGuildTitle()
    {
        var title = _root?.Q<Label>("guild-panel-title");
        if (title == null || !(title.resolvedStyle.fontSize > 0f)) return;
        var height = title.MeasureTextSize(
            title.text, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).y;
        if (float.IsNaN(height) || float.IsInfinity(height)) return;
        var border = title.resolvedStyle;
        title.style.minHeight = Mathf.Ceil(height
            + border.paddingTop + border.paddingBottom
            + border.borderTopWidth + border.borderBottomWidth);
    }

    /// <summary>
    /// A root size change can move the safe area and the pixel density, so both placement and scale
    /// layout are redone.
    /// </summary>
    private void OnRootGeometryChanged(GeometryChangedEvent evt)
    {
        ApplyGuildSafeArea(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        RefreshScaleLayout();
    }

    // Sizes each dashboard caption to its measured text plus padding and border.
    private void LayoutDashboardCaptions()
    {
        var summary = _root?.Q(null, "dashboard-summary-column");
        if (summary == null) return;
        summary.Query<Label>(null, "ll-stat-card__label").ForEach(label =>
        {
            // Skips labels whose style has not resolved yet; the negated comparison also catches
            // NaN.
            if (!(label.resolvedStyle.fontSize > 0f)) return;
            var size = label.MeasureTextSize(
                label.text, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined);
            if (float.IsNaN(size.x) || float.IsInfinity(size.x)
                || float.IsNaN(size.y) || float.IsInfinity(size.y)) return;
            var border = label.resolvedStyle;
            label.style.minWidth = Mathf.Ceil(size.x + border.paddingLeft
                + border.paddingRight + border.borderLeftWidth + border.borderRightWidth);
            label.style.minHeight = Mathf.Ceil(size.y + border.paddingTop
                + border.paddingBottom + border.borderTopWidth + border.borderBottomWidth);
        });
    }

    /// <summary>
    /// The panel close button gets a dpi of 0 and the create overlay's close gets the touch dpi.
    /// The header's minimum height is raised to the returned size plus vertical padding and border.
    /// A null button gives a null header, which DevicePixelsPerUnit turns into NaN, and the method
    /// returns.
    /// </summary>
    private void LayoutGuildClose(Button button)
    {
        var header = button?.parent;
        var pixelsPerUnit = DevicePixelsPerUnit(header);
        if (float.IsNaN(pixelsPerUnit)) return;
        var touch = button == _closeButton ? 0f : TouchDpi();
        var size = InventoryPresentation.LayoutClose(button, pixelsPerUnit, touch, 52f);
        header.RegisterCallback<GeometryChangedEvent>(
            OnCloseHeaderGeometryChanged,
            TrickleDown.NoTrickleDown);
        // Before the header has a layout width, only the button is sized; the header geometry
        // callback runs this again later.
        if (!(header.layout.width > 0f)) return;
        var border = header.resolvedStyle;
        header.style.minHeight = size
            + border.paddingTop + border.paddingBottom
            + border.borderTopWidth + border.borderBottomWidth;
    }

    /// <summary>
    /// Device pixels per panel unit: the render texture width, or Screen.width, divided by the
    /// visual tree width and multiplied by the element's world scale. For example, 2400 px over a
    /// 1200-unit tree at scale 1 gives 2. NaN means not measurable yet, and callers stop on it.
    /// </summary>
    private float DevicePixelsPerUnit(VisualElement element)
    {
        var visualTree = _root?.panel?.visualTree;
        if (element == null || visualTree == null || !(visualTree.layout.width > 0f))
        {
            return float.NaN;
        }

        var targetTexture = uiDocument.panelSettings != null
            ? uiDocument.panelSettings.targetTexture : null;
        var devicePixels = targetTexture != null ? targetTexture.width : Screen.width;
        return devicePixels / visualTree.layout.width
            * element.worldTransform.lossyScale.x;
    }

    /// <summary>
    /// Non-zero only on phones. A captured dpi of 0 or more overrides Screen.dpi, and an unknown
    /// dpi of 0 or less gives 0.
    /// </summary>
    private float TouchDpi()
    {
        var dpi = UiScale.Phone
                  ? (_captureDpi >= 0f ? _captureDpi : Screen.dpi)
                  : 0f;
        return dpi > 0f ? dpi : 0f;
    }

    internal float TouchTargetUnits(VisualElement element)
    {
        // Instance form that measures the element's pixel density and the device dpi, then
        // delegates to the static calculation.
        return TouchTargetUnits(DevicePixelsPerUnit(element), TouchDpi());
    }

    // A touch target spans 48 density-independent pixels at the 160 dpi baseline.
    internal static float TouchTargetUnits(float pixelsPerUnit, float dpi)
    {
        // Without a usable pixel density the target is 52 units. Without a dpi it is UiScale's
        // floor for that density. For example, dpi 480 and 3 pixels per unit give ceil(48 × 480 /
        // 160 / 3) = 48, and the larger of 48 and the floor is used.
        if (!(pixelsPerUnit > 0f)) return 52f;
        var floor = UiScale.TouchFloor(pixelsPerUnit);
        if (!(dpi > 0f)) return floor;
        return Mathf.Max(floor, Mathf.Ceil(48f * dpi / 160f / pixelsPerUnit));
    }

    private void OnCloseHeaderGeometryChanged(GeometryChangedEvent evt)
    {
        // One handler serves both headers, and currentTarget tells which close button to
        // re-layout.
        if (evt.currentTarget == _closeButton?.parent) LayoutGuildClose(_closeButton);
        else if (evt.currentTarget == _createClose?.parent) LayoutGuildClose(_createClose);
    }
    private void ApplyResponsiveLayout(float width)
    {
    }

    /// <summary>
    /// Moves the geometry callback to the new tab strip so strip resizes re-run the tab navigation
    /// layout. Null only unregisters.
    /// </summary>
    private void BindTabStripLayout(VisualElement strip)
    {
        if (_tabStripLayoutRoot == strip) return;
        _tabStripLayoutRoot?.UnregisterCallback<GeometryChangedEvent>(
            OnTabStripGeometryChanged, TrickleDown.NoTrickleDown);
        _tabStripLayoutRoot = strip;
        _tabStripLayoutRoot?.RegisterCallback<GeometryChangedEvent>(
            OnTabStripGeometryChanged, TrickleDown.NoTrickleDown);
    }

    private void OnTabStripGeometryChanged(GeometryChangedEvent evt)
    {
        LayoutTabNavigation();
    }

    /// <summary>
    /// Measures a common row height for the tab buttons, works out how many rows fit, sizes the
    /// pager and widens the strip if the pager needs room, then shows the current page. It is
    /// re-run on strip geometry, language, scale and eligibility changes.
    /// </summary>
    private void LayoutTabNavigation()
    {
        // The pager belongs to the classic tab strip; the quest view has none.
        if (_questView != null) return;
        if (_tabStrip == null || _tabList == null || _tabPager == null
            || _tabPreviousButton == null || _tabNextButton == null
            || _tabPageLabel == null || _tabButtons == null)
        {
            return;
        }

        var eligibleTabs = EligibleTabButtons();
        var stripHeight = _tabStrip.contentRect.height;
        var sizedButton = eligibleTabs.FirstOrDefault(button =>
            button.resolvedStyle.display == DisplayStyle.Flex
            && button.layout.width > 0f);
        // Before the strip and a visible tab have been measured, the page is applied with the
        // previous capacity.
        if (!(stripHeight > 0f) || sizedButton == null)
        {
            ApplyTabPage();
            return;
        }

        var target = TouchTargetUnits(_tabStrip);
        var label = sizedButton.Q<Label>("tab-label");
        var icon = sizedButton.Q<VisualElement>("tab-icon");
        // The button's vertical padding and border, and the label's vertical chrome, are added
        // around measured content below.
        var paddedHeight = sizedButton.layout.height
                           - sizedButton.contentRect.height;
        var labelVerticalChrome = label.layout.height - label.contentRect.height;
        var labelInnerWidth = label.contentRect.width;
        // Each row is tall enough for the widest wrapped tab label.
        var rowHeight = Mathf.Max(target, icon.layout.height + paddedHeight);
        foreach (var eligibleTab in eligibleTabs)
        {
            var eligibleLabel = eligibleTab.Q<Label>("tab-label");
            // Measured at most as wide as the label's content box, so wrapped labels count with
            // all their lines.
            var labelHeight = eligibleLabel.MeasureTextSize(
                eligibleLabel.text,
                labelInnerWidth,
                MeasureMode.AtMost, 0,
                MeasureMode.Undefined).y;
            rowHeight = Mathf.Max(
                rowHeight, labelHeight + labelVerticalChrome + paddedHeight);
        }
        rowHeight = Mathf.Ceil(rowHeight);

        // Every button, including hidden and ineligible ones, gets the same height, so changing
        // pages does not change row size.
        foreach (var button in _tabButtons)
        {
            if (button != null)
            {
                button.style.height = rowHeight;
            }
        }

        var tabCount = eligibleTabs.Count;
        // When not all tabs fit, room is reserved for a pager row of touch-target height plus its
        // gap, and one row gap is added back because the last row has none. For example, a
        // 500-unit strip, rows of 60 and a target of 48 give floor((500 − 48 − 8 + 4) / 64) = 7
        // tabs per page. Eleven tabs then need ceil(11 / 7) = 2 pages.
        var canFitAll = tabCount * rowHeight + (tabCount - 1) * TabRowGap
            <= stripHeight;
        var tabCapacity = canFitAll
            ? tabCount
            : Mathf.FloorToInt(
                (stripHeight - target - TabPagerGap + TabRowGap) / (rowHeight + TabRowGap));
        // Even a strip too short for one row shows one tab per page, with a warning.
        if (tabCapacity < 1)
        {
            LogWarning("LayoutTabNavigation",
                $"guild_nav_capacity_insufficient height={stripHeight} row={rowHeight} target={target}");
            tabCapacity = 1;
        }
        var pageCount = Mathf.CeilToInt((float)tabCount / tabCapacity);

        _tabPreviousButton.style.width = _tabPreviousButton.style.height = target;
        _tabNextButton.style.width = _tabNextButton.style.height = target;
        // The label is sized for the widest text it will show, "N/N" at the final page count, and
        // is never narrower than 32 units.
        var pageWidth = Mathf.Max(TabPageLabelMin, Mathf.Ceil(
            _tabPageLabel.MeasureTextSize(
                pageCount + "/" + pageCount, 0,
                MeasureMode.Undefined, 0, MeasureMode.Undefined).x));
        _tabPageLabel.style.minWidth = pageWidth;

        if (_tabStripExtraWidth == 0f)
        {
            _tabStripBaseWidth = _tabStrip.layout.width;
            _tabStripBaseInnerWidth = _tabStrip.contentRect.width;
        }
        // Extra width is two targets plus the gap plus the label width, minus the strip's base
        // inner width. For example, 2 × 48 + 8 + 32 − 120 = 16. When all tabs fit, the widening is
        // removed by resetting the styles to Null.
        var needed = canFitAll ? 0f : Mathf.Max(
            0f,
            Mathf.Ceil(2f * target + TabPagerGap
                + pageWidth - _tabStripBaseInnerWidth));
        if (needed != _tabStripExtraWidth)
        {
            // Widen the strip so the pager fits beside the tabs.
            var grown = needed > 0f
                ? new StyleLength(_tabStripBaseWidth + needed)
                : new StyleLength(StyleKeyword.Null);
            _tabStrip.style.width =
                _tabStrip.style.minWidth =
                _tabStrip.style.maxWidth = grown;
            _tabStripExtraWidth = needed;
        }

        // When capacity changes, the page is recomputed from the active tab's position, so the
        // selected tab stays visible. For example, with a capacity of 7, index 9 is on page 1.
        if (tabCapacity != _tabCapacity)
        {
            _tabCapacity = tabCapacity;
            var activeDisplayIndex = eligibleTabs.IndexOf(
                _tabButtons[(int)_activeTab]);
            if (activeDisplayIndex >= 0)
            {
                _tabPage = activeDisplayIndex / tabCapacity;
            }
        }

        ApplyTabPage();
    }

    /// <summary>
    /// Keeps the order of _tabButtons and drops missing buttons. The mod panel tab appears only for
    /// eligible roles, and the honor tab only while it is allowed.
    /// </summary>
    private System.Collections.Generic.List<Button> EligibleTabButtons()
    {
        return _tabButtons
            .Where(button => button != null
                && (button != _modPanelButton || _modPanelEligible)
                && (button != _honorButton || _honorTabEligible))
            .ToList();
    }

    /// <summary>
    /// Clamps the page into range, hides every button, then shows only eligible buttons on the
    /// current page. For example, with capacity 7 and 11 tabs, page 1 shows indices 7 to 10. The
    /// pager appears only with more than one page, and the arrows disable at the ends.
    /// </summary>
    private void ApplyTabPage()
    {
        if (_tabButtons == null) return;
        var eligibleTabs = EligibleTabButtons();
        var capacity = Mathf.Max(1, _tabCapacity);
        var pageCount = Mathf.Max(
            1, Mathf.CeilToInt((float)eligibleTabs.Count / capacity));
        _tabPage = Mathf.Clamp(_tabPage, 0, pageCount - 1);

        foreach (var button in _tabButtons) SetDisplay(button, false);
        for (var index = 0; index < eligibleTabs.Count; index++)
            SetDisplay(eligibleTabs[index], index / capacity == _tabPage);

        SetDisplay(_tabPager, pageCount > 1);
        _tabPreviousButton?.SetEnabled(_tabPage > 0);
        _tabNextButton?.SetEnabled(_tabPage < pageCount - 1);
        if (_tabPageLabel != null)
        {
            _tabPageLabel.text = (_tabPage + 1) + "/" + pageCount;
        }
    }

    // Moves the pager to the page that contains the selected tab.
    private void RevealTabPage(GuildTab tab)
    {
        // In quest view mode there is no pager to move.
        if (_questView != null) return;
        if (_tabButtons == null) return;
        var displayIndex = EligibleTabButtons().IndexOf(_tabButtons[(int)tab]);
        if (displayIndex >= 0)
        {
            _tabPage = displayIndex / Mathf.Max(1, _tabCapacity);
        }
        ApplyTabPage();
    }

    /// <summary>
    /// The arrows never check bounds themselves; ApplyTabPage clamps the page afterwards.
    /// </summary>
    private void OnTabPagePrevious()
    {
        _tabPage--;
        ApplyTabPage();
    }

    private void OnTabPageNext()
    {
        _tabPage++;
        ApplyTabPage();
    }

    /// <summary>
    /// Builds the array in GuildTab order, so (int)tab indexes it directly. A missing button leaves
    /// a null entry in its slot.
    /// </summary>
    private void CacheTabButtons()
    {
        _dashboardButton = CacheTabButton("tab-dashboard", GuildTab.Dashboard);
        _membersButton = CacheTabButton("tab-members", GuildTab.Members);
        _buffsButton = CacheTabButton("tab-buffs", GuildTab.Buffs);
        _donationsButton = CacheTabButton("tab-donations", GuildTab.Donations);
        _statisticsButton = CacheTabButton("tab-statistics", GuildTab.Statistics);
        _achievementsButton = CacheTabButton("tab-achievements", GuildTab.Achievements);
        _actionsButton = CacheTabButton("tab-actions", GuildTab.Actions);
        _honorButton = CacheTabButton("tab-honor", GuildTab.Honor);
        // The unread indicator lives inside the honor button and is toggled by SetHonorUnreadDot.
        _honorUnreadDot = _honorButton?.Q<VisualElement>("tab-honor__dot");
        _modPanelButton = CacheTabButton("tab-modpanel", GuildTab.ModPanel);
        _logsButton = CacheTabButton("tab-logs", GuildTab.Logs);
        _recentDeathsButton = CacheTabButton("tab-recentdeaths", GuildTab.RecentDeaths);

        _tabButtons = new[]
        {
            _dashboardButton,
            _membersButton,
            _buffsButton,
            _donationsButton,
            _statisticsButton,
            _achievementsButton,
            _actionsButton,
            _honorButton,
            _modPanelButton,
            _logsButton,
            _recentDeathsButton
        };
    }

    /// <summary>
    /// Each content root is later handed to its tab behaviour's Init and ForceRebind. A missing one
    /// is null and gets a warning from QSafe.
    /// </summary>
    private void CacheContentRoots()
    {
        _dashboardContent = QSafe<VisualElement>("content-dashboard");
        _membersContent = QSafe<VisualElement>("content-members");
        _buffsContent = QSafe<VisualElement>("content-buffs");
        _donationsContent = QSafe<VisualElement>("content-donations");
        _statisticsContent = QSafe<VisualElement>("content-statistics");
        _achievementsContent = QSafe<VisualElement>("content-achievements");
        _actionsContent = QSafe<VisualElement>("content-actions");
        _honorContent = QSafe<VisualElement>("content-honor");
        _modPanelContent = QSafe<VisualElement>("content-modpanel");
        _logsContent = QSafe<VisualElement>("content-logs");
        _recentDeathsContent = QSafe<VisualElement>("content-recentdeaths");
    }

    /// <summary>
    /// Names are button names for tab icons, or class names for dashboard icons (see
    /// SetGuildArtIcon). The two item ids are looked up through the resource database.
    /// </summary>
    private void ApplyGuildArtIcons()
    {
        if (_root == null) return;

        SetGuildArtIcon("tab-dashboard", "guild_v3_hall");
        SetGuildArtIcon("tab-members", "guild_v3_members");
        SetGuildArtIcon("tab-buffs", "guild_v3_buffs");
        SetGuildArtIcon("tab-donations", "guild_v3_donations");
        SetGuildArtIcon("tab-statistics", "guild_v3_statistics");
        SetGuildArtIcon("tab-achievements", "guild_v3_achievements");
        SetGuildArtIcon("tab-actions", "guild_v3_actions");
        SetGuildArtIcon("tab-honor", "guild_v3_honor");
        SetGuildArtIcon("tab-modpanel", "guild_v3_options");
        SetGuildArtIcon("tab-logs", "guild_v3_logs");
        SetGuildArtIcon("tab-recentdeaths", "guild_v3_deaths");
        SetGuildArtIcon("guild-dashboard-icon--level", "guild_v3_level");
        SetGuildArtIcon("guild-dashboard-icon--members", "guild_v3_members");
        SetGuildArtItemIcon("guild-dashboard-icon--gold", 7700);
        SetGuildArtItemIcon("guild-dashboard-icon--premium", 7701);
        SetGuildArtIcon("guild-dashboard-icon--logs", "guild_v3_logs");
        SetGuildArtIcon("guild-dashboard-icon--buffs", "guild_v3_buffs");
        SetGuildArtIcon("guild-dashboard-icon--hall", "guild_v3_hall");
    }

    /// <summary>
    /// First looks for a button of that name with a "tab-icon" child. If there is none, it sets the
    /// sprite on every element carrying that name as a class.
    /// </summary>
    private void SetGuildArtIcon(string elementName, string spriteName)
    {
        var sprite = GetGuildArtSprite(spriteName);
        if (_root == null) return;

        var button = _root.Q<Button>(elementName);
        var iconHost = button != null ? button.Q<VisualElement>("tab-icon") : null;
        if (iconHost != null)
        {
            AtlasIcon.Set(iconHost, sprite, true);
            return;
        }

        foreach (var host in _root.Query<VisualElement>(null, elementName).ToList())
        {
            AtlasIcon.Set(host, sprite, true);
        }
    }

    private void SetGuildArtItemIcon(string elementClass, int itemId)
    {
        if (_root == null) return;

        // Sets the item's icon on every element that carries the given class.
        var sprite = GetGuildArtItemSprite(itemId);
        foreach (var host in _root.Query<VisualElement>(null, elementClass).ToList())
        {
            AtlasIcon.Set(host, sprite, true);
        }
    }

    /// <summary>
    /// Reads the cache first, then the resource database's atlases. A null database or sprite
    /// returns null and is not cached.
    /// </summary>
    private Sprite GetGuildArtSprite(string spriteName)
    {
        var cacheKey = $"sprite:{spriteName}";
        if (_guildArtCache.TryGetValue(cacheKey, out var cached)) return cached;

        var resource = list_of_resourcesDB.instance;
        var sprite = resource != null ? resource.getSpriteFromAllAtlas(spriteName) : null;
        if (sprite != null) _guildArtCache[cacheKey] = sprite;

        return sprite;
    }

    /// <summary>
    /// Same cache scheme as GetGuildArtSprite, keyed by item id and read from the item icon table.
    /// </summary>
    private Sprite GetGuildArtItemSprite(int itemId)
    {
        var cacheKey = $"item:{itemId}";
        if (_guildArtCache.TryGetValue(cacheKey, out var cached)) return cached;

        var resource = list_of_resourcesDB.instance;
        var sprite = resource != null ? resource.getItemIcon(itemId) : null;
        if (sprite != null) _guildArtCache[cacheKey] = sprite;

        return sprite;
    }

    /// <summary>
    /// Releases art and kept state, so the static pointer never refers to a destroyed instance, and
    /// disposes the localization tree.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseGuildArt();
        DropKept();
        _keptReady = false;
        _localization?.Dispose();
    }

    /// <summary>
    /// Called by the LocalizedVisualTree on a language change. It rewrites this panel's text, the
    /// overlay's text while it is bound and every tab's text, then re-lays out the tabs because
    /// label heights change with the text.
    /// </summary>
    private void RefreshLanguage()
    {
        ApplyLocalization();
        if (_createGuild != null)
        {
            ApplyCreateGuildLocalization();
            _createGuild.RefreshNewGuildCreateText();
        }
        _dashboardTab?.RefreshLanguage();
        _memberListTab?.RefreshLanguage();
        _buffsTab?.RefreshLanguage();
        _donationsTab?.RefreshLanguage();
        _statisticsTab?.RefreshLanguage();
        _achievementsTab?.RefreshLanguage();
        _actionsTab?.RefreshLanguage();
        _honorTab?.RefreshLanguage();
        _modPanelTab?.RefreshLanguage();
        _logsTab?.RefreshLanguage();
        _recentDeathsTab?.RefreshLanguage();
        RefreshSharedGuildConfirmation();
        LayoutTabNavigation();
        _questView?.RefreshLanguage();
    }

    /// <summary>
    /// Refreshes the guild confirmation text owned by the current ObjectHelper, if there is one.
    /// </summary>
    internal static void RefreshSharedGuildConfirmation()
    {
        var helper = ObjectHelper.Current;
        if (helper != null) helper.RefreshGuildConfirmationText();
    }

    /// <summary>
    /// Each SetText call takes a localization key and an English fallback. The title and dashboard
    /// captions are re-measured right after their text is set, because their minimum sizes depend
    /// on it.
    /// </summary>
    private void ApplyLocalization()
    {
        GuildUiLocalization.SetText(
            _root.Q<Button>("dash-discord-header-btn")?.Q<Label>(),
            "ui.guild.discord.join", "Join our Discord");
        GuildUiLocalization.SetText(
            _root.Q<Label>("guild-panel-title"),
            "ui.game_menu.MyGuild.name", "My Guild");
        LayoutGuildTitle();

        SetTabLabel(_dashboardButton, "ui.guild.tab.dashboard", "Dashboard");
        SetTabLabel(_membersButton, "ui.guild.tab.members", "Members");
        SetTabLabel(_buffsButton, "ui.guild.tab.buffs", "Buffs");
        SetTabLabel(_donationsButton, "ui.guild.tab.donations", "Donations");
        SetTabLabel(_statisticsButton, "ui.guild.tab.statistics", "Statistics");
        SetTabLabel(_achievementsButton, "ui.guild.achievements.tab", "Achievements");
        SetTabLabel(_actionsButton, "ui.guild.tab.actions", "Actions");
        SetTabLabel(_honorButton, "ui.guild.tab.honor", "Honor");
        SetTabLabel(_modPanelButton, "ui.guild.tab.modpanel", "Mod Panel");
        SetTabLabel(_logsButton, "ui.guild.tab.logs", "Logs");
        SetTabLabel(_recentDeathsButton, "ui.guild.tab.recentdeaths", "Recent Deaths");

        if (_tabPreviousButton != null)
            _tabPreviousButton.tooltip = GuildUiLocalization.Localize(
                "ui.back", "Back");
        if (_tabNextButton != null)
            _tabNextButton.tooltip = GuildUiLocalization.Localize(
                "ui.next", "Next");

        GuildUiLocalization.SetText(
            _root.Q<Label>("dash-section-level"),
            "ui.guild.dashboard.section.guildlevel", "Guild Level");
        GuildUiLocalization.SetText(
            _root.Q<Label>("dash-section-occupation"),
            "ui.guild.dashboard.section.occupation", "Occupation");
        GuildUiLocalization.SetText(
            _root.Q<Label>("dash-currency-label-gold"),
            "ui.guild.dashboard.section.gold", "Gold");
        GuildUiLocalization.SetText(
            _root.Q<Label>("dash-currency-label-gems"),
            "ui.guild.dashboard.section.gems", "Premium");
        LayoutDashboardCaptions();
        GuildUiLocalization.SetText(
            _root.Q<Label>("dash-section-motd"),
            "ui.guild.dashboard.section.motd", "Message of the Day");
        GuildUiLocalization.SetText(
            _root.Q<Label>("dash-section-towns"),
            "ui.guild.dashboard.section.towns", "Towns");
        GuildUiLocalization.SetText(
            _root.Q<Label>("dash-section-online-members"),
            "ui.guild.dashboard.section.onlinemembers", "Online Members");
        GuildUiLocalization.SetText(
            _root.Q<Label>("dash-section-active-buffs"),
            "ui.guild.activebuffs", "Active Buffs");

        GuildUiLocalization.SetText(
            _root.Q<Label>("members-section-title"),
            "ui.guild.members.section.roster", "Guild Roster");
        GuildUiLocalization.SetText(
            _root.Q<Label>("buffs-section-title"),
            "ui.guild.activebuffs", "Active Buffs");

        GuildUiLocalization.SetText(
            _root.Q<Label>("donations-section-title"),
            "ui.guild.donations.section.title", "Guild Bank Donations");
        GuildUiLocalization.SetText(
            _root.Q<Label>("donations-section-body"),
            "ui.guild.donations.body",
            "Set an amount and choose which bank to contribute into.");
        GuildUiLocalization.SetText(
            _root.Q<Label>("guild-save-spinner-label"),
            "ui.guild.donations.spinner.saving", "Saving...");

        GuildUiLocalization.SetText(
            _root.Q<Button>("act-leave-guild-btn"),
            "ui.guild.leave.btn", "Leave Guild");
        GuildUiLocalization.SetText(
            _root.Q<Button>("act-invite-by-name-btn"),
            "ui.guild.actions.invite.btn", "Invite by Name");
        GuildUiLocalization.SetText(
            _root.Q<Label>("actions-section-invite"),
            "ui.guild.actions.section.invite", "Invite Player");
        GuildUiLocalization.SetText(
            _root.Q<Label>("actions-section-invite-body"),
            "ui.guild.actions.section.invite.body",
            "Send an invitation to a player by their character name.");
        GuildUiLocalization.SetText(
            _root.Q<Label>("actions-section-membersize"),
            "ui.guild.actions.section.membersize", "Upgrade Member Capacity");
        GuildUiLocalization.SetText(
            _root.Q<Label>("actions-section-membersize-body"),
            "ui.guild.actions.section.membersize.body",
            "Increase the maximum number of players that can join the guild.");
        GuildUiLocalization.SetText(
            _root.Q<Label>("actions-section-boostlevel"),
            "ui.guild.actions.section.boostlevel", "Boost Guild Level");
        GuildUiLocalization.SetText(
            _root.Q<Label>("actions-section-boostlevel-body"),
            "ui.guild.actions.section.boostlevel.body",
            "Raise the guild level to unlock new perks and rewards.");
        GuildUiLocalization.SetText(
            _root.Q<Label>("actions-section-leave"),
            "ui.guild.actions.section.leave", "Leave Guild");
        GuildUiLocalization.SetText(
            _root.Q<Label>("actions-section-leave-body"),
            "ui.guild.actions.section.leave.body",
            "Permanently leave the guild. You will need to be invited again to rejoin.");
        GuildUiLocalization.SetText(
            _root.Q<Label>("guild-save-spinner-actions-label"),
            "ui.guild.spinner.saving", "Saving...");

        GuildUiLocalization.SetText(
            _root.Q<Label>("logs-section-title"),
            "ui.guild.logs.title", "Guild Logs");

    }

    /// <summary>
    /// The tab is stored in userData, so one shared click handler can tell which tab a button
    /// selects.
    /// </summary>
    private Button CacheTabButton(string name, GuildTab tab)
    {
        var button = QSafe<Button>(name);
        if (button != null)
        {
            button.userData = tab;
        }

        return button;
    }

    /// <summary>
    /// Tab behaviours are looked up among components on this same GameObject, first match per type;
    /// a missing one stays null and its tab is skipped. The recent deaths tab gets a reference back
    /// to this controller.
    /// </summary>
    private void CacheTabControllers()
    {
        _siblingBehaviours = GetComponents<MonoBehaviour>();
        _dashboardTab = FindSibling<GuildDashboardTab>();
        _memberListTab = FindSibling<GuildMemberListTab>();
        _buffsTab = FindSibling<GuildBuffsTab>();
        _donationsTab = FindSibling<GuildDonationsTab>();
        _statisticsTab = FindSibling<GuildStatisticsTab>();
        _achievementsTab = FindSibling<GuildAchievementsTab>();
        _actionsTab = FindSibling<GuildActionsTab>();
        _honorTab = FindSibling<GuildHonorTab>();
        _modPanelTab = FindSibling<GuildModPanelTab>();
        _logsTab = FindSibling<GuildLogsTab>();
        _recentDeathsTab = FindSibling<GuildRecentDeathsTab>();
        if (_recentDeathsTab != null)
        {
            _recentDeathsTab.WarController = this;
        }
    }

    /// <summary>
    /// Linear search over the cached component array. It returns null before CacheTabControllers
    /// has filled the array.
    /// </summary>
    private T FindSibling<T>() where T : MonoBehaviour
    {
        if (_siblingBehaviours == null) return null;
        for (var i = 0; i < _siblingBehaviours.Length; i++)
        {
            if (_siblingBehaviours[i] is T typed) return typed;
        }

        return null;
    }

    /// <summary>
    /// Quest view actions are restored first. Each tab then receives its content root, which may be
    /// null if the element was missing.
    /// </summary>
    private void InitializeTabControllers()
    {
        _questView?.RestoreActions();
        _dashboardTab?.Init(_dashboardContent);
        _memberListTab?.Init(_membersContent);
        _buffsTab?.Init(_buffsContent);
        _donationsTab?.Init(_donationsContent);
        _statisticsTab?.Init(_statisticsContent);
        _achievementsTab?.Init(_achievementsContent);
        _actionsTab?.Init(_actionsContent);
        _honorTab?.Init(_honorContent);
        _modPanelTab?.Init(_modPanelContent);
        _logsTab?.Init(_logsContent);
        _recentDeathsTab?.Init(_recentDeathsContent);
    }

    /// <summary>
    /// Writes into the button's "tab-label" child. A missing button is skipped.
    /// </summary>
    private static void SetTabLabel(Button button, string key, string fallback)
    {
        if (button == null) return;
        GuildUiLocalization.SetText(
            button.Q<Label>("tab-label"), key, fallback);
    }

    /// <summary>
    /// Runs after Init on each full open, so tabs bind again to the current content roots.
    /// </summary>
    private void ForceRebindAllTabs()
    {
        _dashboardTab?.ForceRebind(_dashboardContent);
        _memberListTab?.ForceRebind(_membersContent);
        _buffsTab?.ForceRebind(_buffsContent);
        _donationsTab?.ForceRebind(_donationsContent);
        _statisticsTab?.ForceRebind(_statisticsContent);
        _achievementsTab?.ForceRebind(_achievementsContent);
        _actionsTab?.ForceRebind(_actionsContent);
        _modPanelTab?.ForceRebind(_modPanelContent);
        _logsTab?.ForceRebind(_logsContent);
        _recentDeathsTab?.ForceRebind(_recentDeathsContent);
    }

    /// <summary>
    /// Every handler is removed before it is added, so repeated calls (OnEnable and every full
    /// open) leave exactly one subscription each.
    /// </summary>
    private void RegisterUiCallbacks()
    {
        if (_closeButton != null)
        {
            _closeButton.clicked -= Close;
        }

        if (_closeButton != null)
        {
            _closeButton.clicked += Close;
        }

        if (_tabPreviousButton != null)
        {
            _tabPreviousButton.clicked -= OnTabPagePrevious;
            _tabPreviousButton.clicked += OnTabPagePrevious;
        }

        if (_tabNextButton != null)
        {
            _tabNextButton.clicked -= OnTabPageNext;
            _tabNextButton.clicked += OnTabPageNext;
        }

        RegisterTabCallback(_dashboardButton);
        RegisterTabCallback(_membersButton);
        RegisterTabCallback(_buffsButton);
        RegisterTabCallback(_donationsButton);
        RegisterTabCallback(_statisticsButton);
        RegisterTabCallback(_achievementsButton);
        RegisterTabCallback(_actionsButton);
        RegisterTabCallback(_honorButton);
        RegisterTabCallback(_modPanelButton);
        RegisterTabCallback(_logsButton);
        RegisterTabCallback(_recentDeathsButton);
    }

    private void UnregisterUiCallbacks()
    {
        if (_closeButton != null)
        {
            _closeButton.clicked -= Close;
        }

        if (_tabPreviousButton != null)
        {
            _tabPreviousButton.clicked -= OnTabPagePrevious;
        }

        if (_tabNextButton != null)
        {
            _tabNextButton.clicked -= OnTabPageNext;
        }

        UnregisterTabCallback(_dashboardButton);
        UnregisterTabCallback(_membersButton);
        UnregisterTabCallback(_buffsButton);
        UnregisterTabCallback(_donationsButton);
        UnregisterTabCallback(_statisticsButton);
        UnregisterTabCallback(_achievementsButton);
        UnregisterTabCallback(_actionsButton);
        UnregisterTabCallback(_honorButton);
        UnregisterTabCallback(_modPanelButton);
        UnregisterTabCallback(_logsButton);
        UnregisterTabCallback(_recentDeathsButton);
    }

    /// <summary>
    /// Remove then add, so the click handler is never registered twice on a button.
    /// </summary>
    private void RegisterTabCallback(Button button)
    {
        button?.UnregisterCallback<ClickEvent>(OnTabButtonClicked, TrickleDown.NoTrickleDown);
        button?.RegisterCallback<ClickEvent>(OnTabButtonClicked, TrickleDown.NoTrickleDown);
    }

    private void UnregisterTabCallback(Button button)
    {
        button?.UnregisterCallback<ClickEvent>(OnTabButtonClicked, TrickleDown.NoTrickleDown);
    }

    /// <summary>
    /// currentTarget is the button the handler sits on, so clicks on its icon or label child still
    /// resolve to the right tab.
    /// </summary>
    private void OnTabButtonClicked(ClickEvent evt)
    {
        if (evt.currentTarget is Button button && button.userData is GuildTab tab)
        {
            SelectTab(tab);
        }
    }

    /// <summary>
    /// Updates every tab button and content area in one pass, so exactly one content area is
    /// displayed. Achievements and honor get their activation hooks, the pager moves to the page
    /// holding the tab, and the quest view follows.
    /// </summary>
    private void SelectTab(GuildTab tab)
    {
        _modPanelTab?.HideColorPicker();
        _activeTab = tab;

        ShowTab(_dashboardButton, _dashboardContent, tab == GuildTab.Dashboard);
        ShowTab(_membersButton, _membersContent, tab == GuildTab.Members);
        ShowTab(_buffsButton, _buffsContent, tab == GuildTab.Buffs);
        ShowTab(_donationsButton, _donationsContent, tab == GuildTab.Donations);
        ShowTab(_statisticsButton, _statisticsContent, tab == GuildTab.Statistics);
        ShowTab(_achievementsButton, _achievementsContent, tab == GuildTab.Achievements);
        ShowTab(_actionsButton, _actionsContent, tab == GuildTab.Actions);
        ShowTab(_honorButton, _honorContent, tab == GuildTab.Honor);
        ShowTab(_modPanelButton, _modPanelContent, tab == GuildTab.ModPanel);
        ShowTab(_logsButton, _logsContent, tab == GuildTab.Logs);
        ShowTab(_recentDeathsButton, _recentDeathsContent, tab == GuildTab.RecentDeaths);
        if (tab == GuildTab.Achievements)
        {
            _achievementsTab?.OnTabActivated();
        }
        if (tab == GuildTab.Honor)
        {
            _honorTab?.OnTabSelected();
        }
        RevealTabPage(tab);
        _questView?.Show(tab);
    }

    /// <summary>
    /// Does nothing if the honor button has no dot element.
    /// </summary>
    public void SetHonorUnreadDot(bool show)
    {
        if (_honorUnreadDot == null) return;
        _honorUnreadDot.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void SelectHonorTab() => SelectTab(GuildTab.Honor);

    /// <summary>
    /// Re-lays out the tab strip only when eligibility actually changes. The button's display
    /// follows from EligibleTabButtons in ApplyTabPage.
    /// </summary>
    public void SetHonorTabVisible(bool visible)
    {
        if (_honorTabEligible == visible) return;
        _honorTabEligible = visible;
        LayoutTabNavigation();
    }

    /// <summary>
    /// The button gets the selected class, and the content area is shown or hidden. Missing
    /// elements are skipped.
    /// </summary>
    private void ShowTab(Button button, VisualElement content, bool isActive)
    {
        button?.EnableInClassList("ll-tab-selected", isActive);
        if (content != null)
        {
            SetDisplay(content, isActive);
        }
    }

    /// <summary>
    /// Stops any running schedule first, so there is never more than one, then polls roles every
    /// 1000 ms.
    /// </summary>
    private void StartRoleRefresh()
    {
        if (_panelRoot == null) return;

        StopRoleRefresh();
        _roleRefreshSchedule = _panelRoot.schedule.Execute(UpdateRoleClass).Every(1000);
    }

    private void StopRoleRefresh()
    {
        if (_roleRefreshSchedule != null)
        {
            _roleRefreshSchedule.Pause();
            _roleRefreshSchedule = null;
        }
    }

    /// <summary>
    /// Role 0 is used when there is no guild. Role above 1 sets role-officer-or-up, role 3 or more
    /// sets role-mod-or-up and makes the mod panel eligible, and role 7 sets role-owner. For
    /// example, role 3 turns on the first two classes. The tab strip is re-laid out only when
    /// eligibility flips.
    /// </summary>
    private void UpdateRoleClass()
    {
        if (_panelRoot == null) return;
        var guild = GetLocalPlayerGuild();
        if (CloseIfLeftGuild(guild)) return;
        var role = guild != null ? guild.PlayerGuildRole : 0;
        _panelRoot.EnableInClassList("role-officer-or-up", role > 1);
        _panelRoot.EnableInClassList("role-mod-or-up", role >= 3);
        _panelRoot.EnableInClassList("role-owner", role == 7);
        var eligible = role >= 3;
        if (_modPanelEligible == eligible) return;
        _modPanelEligible = eligible;
        LayoutTabNavigation();
    }

    // Closes the visible panel once a confirmed membership snapshot shows
    // the player in no guild.
    private bool CloseIfLeftGuild(PlayerGuild guild)
    {
        // Applies only to a panel that is visible and not kept hidden, with a known guild.
        if (_keptHidden) return false;
        if (_panelRoot.style.display != DisplayStyle.Flex) return false;
        if (guild == null) return false;
        // Requires a confirmed state and a snapshot whose current guild id is 0, so a pending or
        // missing snapshot never closes the panel.
        if (guild.GuildMembershipState != "confirmed"
            || guild.CurrentGuildMembershipSnapshot == null
            || guild.CurrentGuildMembershipSnapshot.current_guild_id != 0) return false;
        Close();
        // Close may hide the panel as kept, which resets this flag. Setting it afterwards keeps
        // that stale kept panel from being re-shown.
        _changedWhileHidden = true;
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildPanelController][CloseIfLeftGuild] guild_panel_closed reason=left_guild");
        return true;
    }

    /// <summary>
    /// Reads the local player through Mirror's NetworkClient.localPlayer. It returns null until a
    /// local player with a PlayerGeneral exists.
    /// </summary>
    private PlayerGuild GetLocalPlayerGuild()
    {
        var localPlayerIdentity = NetworkClient.localPlayer;
        if (localPlayerIdentity == null)
        {
            return null;
        }

        var playerGeneral = localPlayerIdentity.GetComponent<PlayerGeneral>();
        if (playerGeneral == null)
        {
            return null;
        }

        return playerGeneral.PlayerGuild;
    }

    /// <summary>
    /// Logs one warning per missing element on each lookup and returns null. Without a root it
    /// returns null silently.
    /// </summary>
    private T QSafe<T>(string name) where T : VisualElement
    {
        if (_root == null) return null;
        T element = _root.Q<T>(name);
        if (element == null) LogWarning("QSafe", $"guild_panel_missing_element name={name}");
        return element;
    }

    /// <summary>
    /// Visibility is controlled only through display Flex or None. A null element is skipped.
    /// </summary>
    private static void SetDisplay(VisualElement element, bool visible)
    {
        if (element != null)
        {
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>
    /// Warnings carry the scene name, class and method name in brackets, in the same format as the
    /// info logs.
    /// </summary>
    private void LogWarning(string methodName, string message)
    {
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildPanelController][{methodName}] {message}");
    }

}
