/*
 * Drives an in-game menu built with UI Toolkit: five category tabs, one row per catalog
 * destination shown only under its own category, an exit dialog for logout or quit, and a
 * server-switch view. Install creates the object with its own PanelSettings and UIDocument, Bind
 * builds the tabs and rows, and BindAccountActions attaches the login component. LateUpdate calls
 * Refresh every frame. While the menu is open, Refresh re-localizes captions, updates the mail
 * badge, lays out the header, tabs and rows, and places the sheet inside the safe area. While
 * closed, it applies the hidden state once and then returns early. Destinations open through
 * Invoke, which checks availability and usability, closes the menu, and either opens the panel at
 * once or queues its construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;
using TMPro;
using Localization = Assets.SimpleLocalization.LocalizationManager;
using Cyrolin.UI.Hud;

public sealed class GameMenuController : MonoBehaviour
{
    private const float CategoryBorder = 1f;
    /// <summary>
    /// Category keys; an index into this array is the category number used by Destination.Category
    /// and _category. The keys are also localization keys, with a capitalized fallback caption
    /// ("social" becomes "Social").
    /// </summary>
    private static readonly string[] CATEGORIES = { "activities", "character", "social", "customization", "system" };
    /// <summary>
    /// Left-to-right order that LayoutCategories gives the tabs: category 1 first, then 0, then 2,
    /// 3, 4. The tab elements themselves stay in CATEGORIES order as children of _tabs.
    /// </summary>
    private static readonly int[] CategoryOrder = { 1, 0, 2, 3, 4 };
    /// <summary>
    /// Per-row state. A Width of 0 means the label must be measured again. FontSize is the last
    /// resolved font size seen. Visible records whether the row is shown in the current category.
    /// </summary>
    private sealed class Destination {
        public string Id;
        public int Category;
        public Button Button;
        public Label Label;
        public bool Visible;
        public float Width;
        public float FontSize;
    }
    /// <summary>
    /// Kept in catalog order, so _visibleDestinations, which Present rebuilds from it, keeps that
    /// order too.
    /// </summary>
    private readonly List<Destination> _destinations = new List<Destination>();
    private readonly List<Destination> _visibleDestinations = new List<Destination>();
    /// <summary>
    /// Filled with Dictionary.Add in AddRow, so a duplicate catalog id throws during Bind.
    /// </summary>
    private readonly Dictionary<string, Destination> _destinationById = new Dictionary<string, Destination>();
    private readonly Label[] _categoryLabels = new Label[CATEGORIES.Length];
    /// <summary>
    /// _layoutDirty makes the next PlacementChanged report a change even if no metric moved.
    /// _systemDirty makes RefreshAccountControls re-run RefreshSystemControls.
    /// </summary>
    private bool _layoutDirty = true, _systemDirty = true;
    private Action<string> _openDestination;
    /// <summary>
    /// -1 is never a valid category or unread count, so the first comparison against a real value
    /// always counts as a change.
    /// </summary>
    private int _presentedCategory = -1, _systemCategory = -1, _unread = -1;
    private float _layoutWidth = -1f;
    private ObjectHelper _accountOwner; private ServerLogin _accountLogin; private bool _accountActionsBound, _exitOpen;
    private System.Action _refreshServers;
    private ServerSwitchView _serverSwitch;
    private VisualElement _exitOverlay, _menuSheet;
    private Button _exitOptions, _exitCancel, _logout, _quit;
    private Label _categoryTitle;
    private VisualElement _socialUnreadDot, _mailUnreadDot;
    private Button _closeButton;
    private bool _systemBound, _systemAllowed, _closeEnabled, _windowPlaced, _mailAvailable, _infusionAvailable;
    private PlayerGeneral _featurePlayer;
    private string _features;
    private float _windowScale;
    private Vector4 _layoutPadding, _layoutScale;
    private Rect _layoutSafe, _windowSafe;
    private Vector2 _windowPixels, _windowCanvas;
    private ServerSwitchView _placedServerSwitch;
    private string _selectionKey;
    private VisualElement _root, _tabs, _body;
    private Button _languageButton;
    private LocalizedVisualTree _menuLocalization;
    private MenuLanguageControl _languageControl;
    private PanelSettings _ownedSettings;
    private Canvas _hudCanvas;
    private int _hudOrder;
    /// <summary>
    /// _nativeShown is the requested open state, written only by OpenMenu and CloseMenu. _shown is
    /// the state Refresh last applied to the elements.
    /// </summary>
    private bool _hudOverride, _hudLowered, _shown, _minionDestination, _nativeShown;
    /// <summary>
    /// Handle returned by PanelWindowSizing.QueueBuild; disposing it cancels a construction that
    /// has not run yet.
    /// </summary>
    private IDisposable _pendingDestination;
    private string _language;
    private ActiveEventsController _activeEvents;
    private PanelSettings _closeSettings;
    private bool _closedApplied;
    private ServerSwitchView _closedSwitch;
    private readonly Dictionary<string, Button> _rows = new Dictionary<string, Button>();
    private readonly StringBuilder _selectionText = new StringBuilder();
    private Action _openDifficulty = DifficultyPanelController.Open;
    private Action _openItems = () => ItemsWindowController.Open();
    /// <summary>
    /// Shared gate for almost every action: an ObjectHelper must be current, have a local player
    /// object, and not have its nickname gate active.
    /// </summary>
    private Func<bool> _canUseDirect = () => ObjectHelper.Current != null && ObjectHelper.Current.LocalPlayerObject != null
        && !ObjectHelper.Current.NicknameGateActive;

    /// <summary>
    /// Disposes any earlier view so only one server-switch view is attached to _root; the view
    /// calls CloseServerSwitch when it closes.
    /// </summary>
    public void BindServerSwitch(ObjectHelper owner) {
        _serverSwitch?.Dispose();
        _serverSwitch = new ServerSwitchView(_root, owner, CloseServerSwitch);
    }

    /// <summary>
    /// Undoes InvokeAccountAction hiding the menu sheet, then closes the whole menu rather than
    /// returning to it.
    /// </summary>
    void CloseServerSwitch() {
        _serverSwitch?.Hide();
        _menuSheet.style.display = DisplayStyle.Flex;
        CloseMenu();
        Refresh();
    }

    /// <summary>
    /// Returns false and leaves every field untouched when the owner or its ServerLogin is missing.
    /// Without a refresh callback, it falls back to the server view's own RequestRefresh.
    /// </summary>
    public bool BindAccountActions(ObjectHelper owner, System.Action refreshServers = null) {
        if (owner == null) return false;
        var login = owner.GetComponent<ServerLogin>();
        if (login == null) return false;
        _accountOwner = owner; _accountLogin = login; BindServerSwitch(owner);
        _refreshServers = refreshServers ?? _serverSwitch.RequestRefresh;
        _accountActionsBound = true; Refresh();
        return true;
    }

    /// <summary>
    /// The id is not consulted: every account action passes or fails this same gate of binding,
    /// owner, login and the direct-use check.
    /// </summary>
    bool CanUseAccountAction(string id) => _accountActionsBound && _accountOwner != null && _accountLogin != null && _canUseDirect();

    /// <summary>
    /// The panel asset must contain each queried element. Handlers are attached here once, from
    /// Bind, before the menu sheet's own callback is registered.
    /// </summary>
    void BindSystemControls() {
        _menuSheet = _root.Q("game-menu-sheet");
        _exitOptions = _root.Q<Button>("account-exit-options");
        _exitOverlay = _root.Q("account-exit-overlay");
        _exitCancel = _root.Q<Button>("account-exit-cancel");
        _logout = _root.Q<Button>("account-logout");
        _quit = _root.Q<Button>("account-quit");
        _exitOptions.clicked += OpenExitDialog;
        _exitCancel.clicked += () => CloseExitDialog(true);
        _logout.clicked += () => ConfirmExit("AccountLogout");
        _quit.clicked += () => ConfirmExit("AccountQuit");
        // The overlay swallows pointer events so they never reach the disabled menu sheet
        // underneath.
        _exitOverlay.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
        _exitOverlay.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation());
        // Only a click on the overlay backdrop itself, not on one of its buttons, acts as Cancel.
        _exitOverlay.RegisterCallback<ClickEvent>(evt => { if (evt.target == _exitOverlay) CloseExitDialog(true); evt.StopPropagation(); });
        // Registered on the trickle-down phase so the dialog sees Escape and Tab before the
        // focused button does. The handler does nothing while the dialog is closed.
        _root.RegisterCallback<KeyDownEvent>(evt => {
            if (!_exitOpen) return;
            if (evt.keyCode == KeyCode.Escape) { CloseExitDialog(true); evt.StopImmediatePropagation(); evt.PreventDefault(); }
            else if (evt.keyCode == KeyCode.Tab) {
                var buttons = new[] { _exitCancel, _logout, _quit }.Where(b => b.enabledInHierarchy).ToArray();
                // Cycles focus through the enabled buttons. Example with all three enabled and
                // Quit (index 2) focused: Tab gives (2+1+3)%3 = 0, which is Cancel. Shift+Tab from
                // Cancel gives (0-1+3)%3 = 2, which is Quit. With focus elsewhere, IndexOf returns
                // -1, so Tab lands on index 0.
                int next = (Array.IndexOf(buttons, _root.focusController.focusedElement as Button) + (evt.shiftKey ? -1 : 1) + buttons.Length) % buttons.Length;
                buttons[next].Focus(); evt.StopImmediatePropagation(); evt.PreventDefault();
            }
        }, TrickleDown.TrickleDown);
    }

    /// <summary>
    /// Category 4 is "system". The body class set here makes LayoutDestinations switch to
    /// LayoutSystemDestinations, and Exit options is enabled when either logout or quit passes the
    /// account gate.
    /// </summary>
    void RefreshSystemControls() {
        if (_exitOptions == null) return;
        bool system = _accountActionsBound && _category == 4;
        _body.EnableInClassList("game-menu-system-actions", system);
        _exitOptions.style.display = system ? DisplayStyle.Flex : DisplayStyle.None;
        _exitOptions.SetEnabled(CanUseAccountAction("AccountLogout") || CanUseAccountAction("AccountQuit"));
        _logout.SetEnabled(CanUseAccountAction("AccountLogout"));
        _quit.SetEnabled(CanUseAccountAction("AccountQuit"));
        _exitOptions.text = Localize("exit.options", "Exit options"); _exitCancel.text = Localize("exit.cancel", "Cancel");
        _logout.text = Localize("exit.logout", "Log out"); _quit.text = Localize("exit.quit", "Quit game");
        _root.Q<Label>("account-exit-title").text = Localize("exit.title", "Leave the game?");
        _root.Q<Label>("account-exit-detail").text = Localize("exit.detail", "Choose an action, or return to the game.");
    }

    /// <summary>
    /// Applies UiScale.TouchFloor(scale) as the minimum height of all four exit buttons, skipping
    /// any not yet bound.
    /// </summary>
    void LayoutAccountActions(float scale) {
        float height = UiScale.TouchFloor(scale);
        if (_exitOptions != null) _exitOptions.style.minHeight = height;
        if (_exitCancel != null) _exitCancel.style.minHeight = height;
        if (_logout != null) _logout.style.minHeight = height;
        if (_quit != null) _quit.style.minHeight = height;
    }

    /// <summary>
    /// Opens only when the menu is shown on the system category, the dialog is not already open,
    /// and Exit options is enabled. Disabling the sheet stops its rows from reacting, and focus
    /// starts on Cancel.
    /// </summary>
    void OpenExitDialog() {
        if (!_shown || _category != 4 || _exitOpen || !_exitOptions.enabledInHierarchy) return;
        _exitOpen = true;
        _exitOverlay.style.display = DisplayStyle.Flex;
        _menuSheet.SetEnabled(false);
        _exitCancel.Focus();
    }

    /// <summary>
    /// restoreFocus is true only for a user cancel, which returns focus to Exit options. Closes
    /// caused by a category change, menu close or confirmation pass false.
    /// </summary>
    void CloseExitDialog(bool restoreFocus) {
        if (!_exitOpen) return;
        _exitOpen = false;
        _exitOverlay.style.display = DisplayStyle.None;
        _menuSheet.SetEnabled(true);
        if (restoreFocus) _exitOptions.Focus();
    }

    /// <summary>
    /// Rechecks the gate because the player or login can change while the dialog is open.
    /// </summary>
    void ConfirmExit(string id) {
        if (!_exitOpen || !_shown || !CanUseAccountAction(id)) return;
        CloseExitDialog(false); RunAccountExit(id); Refresh();
    }

    /// <summary>
    /// A guest logout first goes through GuestAccount.ConfirmLogOut, and the gate is checked again
    /// inside its confirm callback. Switching hero is reached from InvokeAccountAction's popup.
    /// </summary>
    void RunAccountExit(string id) {
        if (id == "AccountLogout" && GuestAccount.IsGuest)
            GuestAccount.ConfirmLogOut(_accountOwner, () => { if (CanUseAccountAction(id)) _accountLogin.logout(); });
        else if (id == "AccountLogout") _accountLogin.logout();
        else if (id == "AccountSwitchHero") _accountLogin.SwitchHero();
        else if (id == "AccountQuit") _accountOwner.CloseGame();
    }

    /// <summary>
    /// Switching hero asks for confirmation in a shared popup. Choosing a server hides the sheet
    /// but keeps the menu open behind the server view, opening it if needed. Nickname opens the
    /// owner's change dialog. Every other id only refreshes.
    /// </summary>
    void InvokeAccountAction(string id) {
        if (!CanUseAccountAction(id)) return;
        if (id == "AccountSwitchHero") {
            SharedPopupController.Show(_accountOwner, () => new SharedPopupController.Content {
                Title = Localize("AccountSwitchHero.name", "Switch hero"),
                Message = Localize("AccountSwitchHero.confirm", "Leave the game and choose your hero?"),
                Confirm = Localize("AccountSwitchHero.name", "Switch hero"), Cancel = Localize("exit.cancel", "Cancel")
            }, () => { if (CanUseAccountAction(id)) RunAccountExit(id); });
            return;
        }
        if (id == "AccountServer" && _serverSwitch != null) {
            _menuSheet.style.display = DisplayStyle.None;
            if (!_shown) OpenMenu();
            _serverSwitch.Open(); _refreshServers?.Invoke();
            return;
        }
        if (id == "AccountNickname") _accountOwner.show_nickname_change(false);
        Refresh();
    }

    /// <summary>
    /// Strokes two horizontal arrows with painter2D in the element's local space: one pointing
    /// right along y 13 and one pointing left along y 27. Both use a 3-unit gold line with butt
    /// caps.
    /// </summary>
    static void DrawServerArrows(MeshGenerationContext context) {
        var painter = context.painter2D;
        painter.strokeColor = new Color32(216, 183, 106, 255);
        painter.lineWidth = 3f; painter.lineCap = LineCap.Butt;
        painter.BeginPath();
        painter.MoveTo(new Vector2(8f, 13f)); painter.LineTo(new Vector2(31f, 13f));
        painter.MoveTo(new Vector2(25f, 7f)); painter.LineTo(new Vector2(31f, 13f)); painter.LineTo(new Vector2(25f, 19f));
        painter.MoveTo(new Vector2(32f, 27f)); painter.LineTo(new Vector2(9f, 27f));
        painter.MoveTo(new Vector2(15f, 21f)); painter.LineTo(new Vector2(9f, 27f)); painter.LineTo(new Vector2(15f, 33f));
        painter.Stroke();
    }

    /// <summary>
    /// Thin public entry points so the HUD can use the same availability and usability rules as the
    /// menu rows.
    /// </summary>
    public bool HudAvailable(string id) => Available(id);
    public bool HudCanUse(string id) => CanUse(id);
    public bool HudCanUseResolved(string id, bool available) => CanUse(id, available);
    public bool ShowsDestination(string id) => GameMenuCatalog.InMenu(id) && Available(id);
    /// <summary>
    /// The shop ids are usable as soon as a ShopController with a view exists, bypassing Available.
    /// GemStore also accepts a GemShopController. Every other id falls through to Available, then
    /// CanUse with availability already known.
    /// </summary>
    public bool QuickNavigationCanUse(string id) {
        if (_exitOpen || !_canUseDirect()) return false;
        if (id == "OpenPremiumShop" || id == "GemStore") {
            var shops = ObjectHelper.Current;
            var shop = shops != null ? shops.GetComponentInChildren<ShopController>(true) : null;
            if (shop?.View != null) return true;
            if (id == "GemStore")
                return shops != null && shops.GetComponentInChildren<GemShopController>(true) != null;
        }
        return Available(id) && CanUse(id, true);
    }

    /// <summary>
    /// Shops go through QueueDestination and prefer the shared shop's "gems" or "vip" tab. The pet
    /// list and map events act directly on the HUD. Everything else goes through Invoke with the
    /// quick-navigation flag, which lets it run while the menu is closed.
    /// </summary>
    public void InvokeFromQuickNavigation(string id) {
        if (_exitOpen || !_canUseDirect() || !QuickNavigationCanUse(id)) return;
        if (id == "OpenPremiumShop" || id == "GemStore")
            QueueDestination(id, true, () => {
                var owner = ObjectHelper.Current;
                var shop = owner != null ? owner.GetComponentInChildren<ShopController>(true) : null;
                if (shop?.View != null) shop.Open(id == "GemStore" ? "gems" : "vip");
                else if (id == "GemStore") GemShopController.TryOpen(owner);
            });
        else if (id == "PetMenuMinimap") ObjectHelper.Current.TogglePetList();
        else if (id == "MapBosses") ShowHudPanel("map-events");
        else Invoke(id, true);
    }

    /// <summary>
    /// Silently does nothing when there is no current owner, HUD controller or HUD view.
    /// </summary>
    static void ShowHudPanel(string panel) {
        var owner = ObjectHelper.Current;
        var hud = owner != null ? owner.GetComponent<HudRuntimeController>() : null;
        if (hud?.View != null) hud.View.ShowPanel(panel);
    }

    /// <summary>
    /// Hides the menu root for the HUD unless the server-switch view is open inside a shown menu.
    /// Returns true only in that case, meaning the menu stays on screen.
    /// </summary>
    public bool HidePresentationForHud()
    {
        bool wasOpeningServers = _shown && _serverSwitch != null && _serverSwitch.IsOpen;
        if (_root != null) _root.style.display = wasOpeningServers ? DisplayStyle.Flex : DisplayStyle.None;
        return _root != null && wasOpeningServers;
    }
    /// <summary>
    /// Logout and quit run at once with no exit dialog. The pet list and map events are ignored on
    /// this path. The rest use Invoke without the quick-navigation flag, so they need the menu to
    /// be shown.
    /// </summary>
    public void InvokeFromHud(string id) {
        if (id == "AccountLogout" || id == "AccountQuit") {
            if (CanUseAccountAction(id)) RunAccountExit(id);
            return;
        }
        if (id == "PetMenuMinimap" || id == "MapBosses")
            return;
        Invoke(id, false);
    }

    /// <summary>
    /// Assumes _tabs[i] is the tab Bind created for category i, so this must run after the tab loop
    /// in Bind.
    /// </summary>
    private void CachePresentationElements() {
        for (int i = 0; i < CATEGORIES.Length; i++) _categoryLabels[i] = _tabs[i].Q<Label>("category-name");
        _categoryTitle = _root.Q<Label>("game-menu-category-title");
    }

    /// <summary>
    /// An unchanged caption returns early so no relayout is triggered. A new caption drops the
    /// cached width so the row is measured again.
    /// </summary>
    private void SetCaption(Destination destination, string caption) {
        if (destination.Label.text == caption) return;
        destination.Label.text = caption;
        destination.Width = 0f;
        _layoutDirty = true;
    }

    /// <summary>
    /// Shows the rows of the current category that ShowsDestination allows, and enables only those
    /// that CanUse accepts. A null selection key, set when the menu closes, forces the first
    /// presentation after opening to rebuild the visible list.
    /// </summary>
    private void Present(bool changed) {
        changed |= _selectionKey == null;
        foreach (Destination destination in _destinations) {
            bool visible = destination.Category == _category && ShowsDestination(destination.Id);
            if (destination.Visible != visible) {
                changed = true;
                destination.Visible = visible;
                destination.Button.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                destination.Button.EnableInClassList("game-menu-arrived", visible);
            }
            bool enabled = visible && CanUse(destination.Id, true);
            if (destination.Button.enabledSelf != enabled) destination.Button.SetEnabled(enabled);
        }
        _presentedCategory = _category;
        if (!changed) return;
        _visibleDestinations.Clear();
        foreach (Destination destination in _destinations) if (destination.Visible) _visibleDestinations.Add(destination);
        CacheSelectionKey();
        _body.style.height = 120f;
        _layoutDirty = true;
    }

    /// <summary>
    /// Builds a key of the category, a colon and the comma-joined visible ids, for example
    /// "1:MyStats,Skills". Clearing it to null on close is what Present tests.
    /// </summary>
    private void CacheSelectionKey()
    {
        _selectionText.Clear().Append(_category).Append(':');
        for (int i = 0; i < _visibleDestinations.Count; i++)
        {
            if (i > 0) _selectionText.Append(',');
            _selectionText.Append(_visibleDestinations[i].Id);
        }
        _selectionKey = _selectionText.ToString();
    }

    /// <summary>
    /// Snapshots body padding, content width, safe area and a scale vector: panel scale,
    /// UiScale.Factor, UiScale.TextFactor and the body's world x-scale. Any scale change clears
    /// every cached row width, and a font-size change clears that row's width. The snapshot is
    /// stored whenever the result is true.
    /// </summary>
    private bool PlacementChanged()
    {
        var metrics = _body.resolvedStyle;
        var padding = new Vector4(metrics.paddingLeft, metrics.paddingRight, metrics.paddingTop, metrics.paddingBottom);
        var scale = new Vector4(_closeSettings.scale, UiScale.Factor, UiScale.TextFactor,
            _body.worldTransform.lossyScale.x);
        float width = _body.contentRect.width;
        var safeArea = Screen.safeArea;
        if (scale != _layoutScale) foreach (Destination destination in _destinations) destination.Width = 0f;
        foreach (Destination destination in _visibleDestinations)
        {
            float fontSize = destination.Label.resolvedStyle.fontSize;
            if (destination.FontSize != fontSize)
            {
                destination.FontSize = fontSize;
                destination.Width = 0f;
                _layoutDirty = true;
            }
        }

        // width.Equals treats NaN as equal to NaN, unlike ==, so an unresolved width seen twice
        // does not count as a change.
        if (!_layoutDirty && width.Equals(_layoutWidth) && padding == _layoutPadding
            && scale == _layoutScale && safeArea == _layoutSafe) return false;
        _layoutWidth = width;
        _layoutPadding = padding;
        _layoutScale = scale;
        _layoutSafe = safeArea;
        return true;
    }

    /// <summary>
    /// Returns early on an unresolved or zero width, or with no visible rows. _layoutDirty then
    /// stays true, so the next call tries again.
    /// </summary>
    private void LayoutDestinations()
    {
        if (!PlacementChanged()) return;
        float width = _body.contentRect.width;
        if (float.IsNaN(width) || width <= 0f || _visibleDestinations.Count == 0) return;
        _layoutDirty = false;

        float natural = 0f;
        foreach (Destination destination in _visibleDestinations)
        {
            // Natural width is the ceiling of the measured text plus 4, with a floor of 48. A 61.3
            // text width gives 66, and a 30 width gives 48.
            if (destination.Width <= 0f)
                destination.Width = Mathf.Max(48f, Mathf.Ceil(
                    destination.Label.MeasureTextSize(destination.Label.text, 0f,
                        VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x) + 4f);
            natural += destination.Width;
        }
        if (_body.ClassListContains("game-menu-system-actions")) { LayoutSystemDestinations(); return; }
        // Spare width is shared evenly, and overflow shrinks text uniformly. Example: body 400
        // with three rows totalling 300 gives a gap of 33.3 each and scale 1. Rows totalling 500
        // give gap 0 and scale 0.8, so the shares sum to 400.
        float gap = Mathf.Max(0f, width - natural) / _visibleDestinations.Count;
        float textScale = natural > width ? width / natural : 1f;
        float left = _body.resolvedStyle.paddingLeft;
        foreach (Destination destination in _visibleDestinations)
        {
            Button button = destination.Button;
            button.style.minWidth = StyleKeyword.Null;
            float share = destination.Width * textScale + gap;
            button.style.top = 14f;
            button.style.width = share;
            button.style.left = left;
            // When shrunk, the label keeps its unscaled width and is shrunk by the scale
            // transform. Otherwise it fills the share minus 4. In both cases the left offset
            // centres it in the share.
            float labelWidth = textScale < 1f ? destination.Width - 4f : share - 4f;
            destination.Label.style.width = labelWidth;
            destination.Label.style.left = (share - labelWidth) / 2f;
            destination.Label.style.scale = new Scale(new Vector3(textScale, textScale, 1f));
            left += share;
        }
    }

    /// <summary>
    /// Clears the absolute positions, widths and text scale from LayoutDestinations so the system
    /// rows flow by the stylesheet. Each row stays at least as wide as its measured text.
    /// </summary>
    void LayoutSystemDestinations() {
        foreach (Destination destination in _visibleDestinations) {
            Button button = destination.Button;
            button.style.left = button.style.width = button.style.top = StyleKeyword.Auto;
            destination.Label.style.width = StyleKeyword.Auto; destination.Label.style.left = StyleKeyword.Null;
            destination.Label.style.scale = StyleKeyword.Null;
            button.style.minWidth = destination.Width;
        }
    }

    /// <summary>
    /// Returns a default background when the resource database has no instance. Names prefixed
    /// "item:" drop those 5 characters and are looked up in all atlases, "ui_pet_505" uses the
    /// catalog's minion sprite, and any other name uses the cached ui2 atlas lookup.
    /// </summary>
    static StyleBackground Art(string name) {
        if (list_of_resourcesDB.instance == null) return default;
        Sprite sprite;
        if (name == "ui_pet_505")
            sprite = GameMenuCatalog.MinionSprite();
        else sprite = name.StartsWith("item:", StringComparison.Ordinal)
            ? list_of_resourcesDB.instance.getSpriteFromAllAtlas(name.Substring(5))
            : list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(name);
        return new StyleBackground(AtlasIcon.Resolve(sprite));
    }

    /// <summary>
    /// The dot ignores picking so it never steals clicks from its tab or row, and starts hidden
    /// until RefreshMailbox shows it.
    /// </summary>
    static VisualElement AddUnreadDot(VisualElement parent, string name)
    {
        var dot = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        dot.AddToClassList("ll-tab-unread-dot");
        dot.style.display = DisplayStyle.None;
        parent.Add(dot);
        return dot;
    }

    /// <summary>
    /// First throws if the name is not a catalog entry. The row starts hidden until Present shows
    /// it, and its click goes through Invoke, which ignores it while the menu is closed.
    /// </summary>
    void AddRow(string name)
    {
        var e = GameMenuCatalog.Entries.First(item => item.id == name);
        Button row = new Button(() => Invoke(name)) { name = "menu-" + name };
        row.AddToClassList("game-menu-row"); row.style.display = DisplayStyle.None;
        VisualElement socket = new VisualElement { pickingMode = PickingMode.Ignore }; socket.AddToClassList("ll-icon-socket"); socket.AddToClassList("game-menu-socket");
        VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore }; icon.AddToClassList("ll-icon-socket"); icon.AddToClassList("game-menu-icon");
        icon.name = "icon";
        socket.Add(icon);
        if (name == "Mailbox") _mailUnreadDot = AddUnreadDot(socket, "menu-mail-unread");
        row.Add(socket);
        Label label = new Label { name = "name", pickingMode = PickingMode.Ignore }; label.AddToClassList("ll-body-copy"); label.AddToClassList("game-menu-label");
        row.Add(label);
        var destination = new Destination { Id = name, Category = e.category, Button = row, Label = label };
        // A change in the label's geometry makes its measured width stale. The row is re-measured
        // and the current category reselected, but only while the menu is shown.
        label.RegisterCallback<GeometryChangedEvent>(_ => {
            if (!_shown) return;
            destination.Width = 0f;
            _layoutDirty = true;
            Select(_category);
        });
        _body.Add(row); _rows.Add(name, row);
        _destinations.Add(destination);
        _destinationById.Add(name, destination);
    }

    public bool IsShown => _shown;
    public bool BindNative(UIDocument document) => Bind(null, null, document);

    /// <summary>
    /// Refresh runs every frame. The active-events controller is rebuilt whenever the local
    /// PlayerGeneral changes, and disposed with no replacement when there is no player.
    /// </summary>
    private void LateUpdate() {
        Refresh();
        RefreshLocalPlayer();
        var general = _localGeneral;
        if (_activeEvents != null && _activeEvents.Player != general) {
            _activeEvents.Dispose();
            _activeEvents = null;
        }
        if (_activeEvents == null && general != null) _activeEvents = new ActiveEventsController(general);
        _activeEvents?.UpdateEntry(_shown);
    }

    /// <summary>
    /// Restores the HUD canvas sorting and destroys the PanelSettings copy that Install created.
    /// That copy is null when the menu was bound some other way.
    /// </summary>
    void OnDestroy() {
        CancelPendingDestination();
        _activeEvents?.Dispose();
        _menuLocalization?.Dispose();
        _serverSwitch?.Dispose();
        SetHudBehindMenu(false);
        if (_ownedSettings != null) Destroy(_ownedSettings);
    }

    /// <summary>
    /// Installs the shop, or the gem shop as a fallback, before any other check. It then returns
    /// without creating a second menu if the owner already has one. A failed bind destroys the new
    /// object again.
    /// </summary>
    public static void Install(ObjectHelper owner) {
        if (!ShopController.Install(owner)) GemShopController.Install(owner);
        if (owner == null || owner.GetComponentInChildren<GameMenuController>(true) != null) return;
        var asset = Resources.Load<VisualTreeAsset>("GameMenuPanel");
        var settings = ObjectHelper.FindSharedPanelSettings();
        if (asset == null || settings == null) { Debug.LogWarning("[WARNING][GameMenuController][Install] Menu assets unavailable."); return; }
        var menu = new GameObject("GameMenu");
        menu.transform.SetParent(owner.transform, false);
        var controller = menu.AddComponent<GameMenuController>();
        controller._ownedSettings = UiScale.CreateSettings(settings);
        // The menu draws from its own settings copy at sorting order -1, so the shared
        // PanelSettings are left unchanged.
        controller._ownedSettings.sortingOrder = -1f;
        UiScale.ConfigureMenu(controller._ownedSettings, 0f);
        var document = menu.AddComponent<UIDocument>();
        document.panelSettings = controller._ownedSettings; document.visualTreeAsset = asset;
        if (!controller.BindNative(document)) { Destroy(menu); return; }
        controller.BindAccountActions(owner);
    }

    /// <summary>
    /// Returns false when the asset has no "game-menu" element. Saves the HUD canvas's sorting
    /// order and override so SetHudBehindMenu can restore them. _openDestination runs the catalog
    /// entry's own open delegate, and First throws for an unknown id.
    /// </summary>
    public bool Bind(CanvasGroup top, CanvasGroup bottom, UIDocument document, CanvasGroup hud = null)
    {
        _root = document.rootVisualElement.Q("game-menu");
        if (_root == null) return false;
        _hudCanvas = hud == null ? null : hud.GetComponentInParent<Canvas>();
        if (_hudCanvas != null) { _hudOrder = _hudCanvas.sortingOrder; _hudOverride = _hudCanvas.overrideSorting; }
        _openDestination = id => GameMenuCatalog.Entries.First(e => e.id == id).open(this);
        _tabs = _root.Q("game-menu-tabs");
        _body = _root.Q("game-menu-body");
        // Must run before the menu sheet callback below, because it is what assigns _menuSheet.
        BindSystemControls();
        SkillsPanelController.Install(document);
        for (int i = 0; i < CATEGORIES.Length; i++)
        {
            // index is copied per iteration because the lambda would otherwise capture the shared
            // loop variable and every tab would select category 5.
            int index = i; var tab = new Button(() => { _languageControl?.Close(); Select(index); }) { name = "menu-tab-" + CATEGORIES[i] };
            tab.AddToClassList("game-menu-category");
            VisualElement icon = new VisualElement { name = "category-icon", pickingMode = PickingMode.Ignore };
            icon.AddToClassList("ll-icon-socket"); icon.AddToClassList("game-menu-category-icon");
            icon.style.backgroundImage = Art(GameMenuCatalog.CategoryIcons[i]);
            tab.Add(icon);
            Label caption = new Label { name = "category-name", pickingMode = PickingMode.Ignore }; caption.AddToClassList("ll-font-regular"); caption.AddToClassList("game-menu-category-name");
            tab.Add(caption);
            if (CATEGORIES[i] == "social") _socialUnreadDot = AddUnreadDot(tab, "menu-social-unread");
            _tabs.Add(tab);
        }
        _menuSheet.RegisterCallback<GeometryChangedEvent>(_ => { _layoutDirty = true; Select(_category); });
        _root.RegisterCallback<GeometryChangedEvent>(_ => { if (_shown) PlaceMenu(); });
        _tabs.RegisterCallback<GeometryChangedEvent>(_ => { if (_shown) LayoutCategories(); });
        foreach (var e in GameMenuCatalog.Entries) AddRow(e.id);
        // BringToFront runs after all rows are added, so Exit options ends up last among its
        // siblings and is drawn above the rows.
        _exitOptions.BringToFront(); MenuTextStyles.Attach(_root); (_closeButton = _root.Q<Button>("game-menu-close")).clicked += () => { CloseExitDialog(false); CloseMenu(); Refresh(); };
        _languageButton = _root.Q<Button>("menu-language");
        _menuLocalization?.Dispose();
        _menuLocalization = new LocalizedVisualTree(_root);
        // The language control must exist before LayoutClose, which calls its Layout and reads its
        // ClosedWidth.
        _languageControl = new MenuLanguageControl(_languageButton, _root, _menuLocalization,
            () => ObjectHelper.Current, Refresh, _languageButton.parent);
        CachePresentationElements();
        _closeSettings = document.panelSettings;
        LayoutClose();
        // Only the document's root ignores picking; its children still receive pointer events.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        Refresh();
        return true;
    }

    /// <summary>
    /// While closed, once the hidden state has been applied with no dialog open and the same server
    /// view, which is not open, the per-frame call returns here at almost no cost.
    /// </summary>
    public void Refresh()
    {
        if (_body == null) return;
        bool shown = _nativeShown;
        if (!shown && _closedApplied && !_exitOpen && _closedSwitch == _serverSwitch
            && (_serverSwitch == null || !_serverSwitch.IsOpen)) return;
        _refreshRuns++;
        SetHudBehindMenu(shown);
        _root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        if (!shown)
        {
            _serverSwitch?.Hide();
            _menuSheet.style.display = DisplayStyle.Flex;
            CloseExitDialog(false);
            // Only on the shown-to-hidden transition, these caches are reset so the next open
            // rebuilds the row selection, layout and window placement.
            if (_shown)
            {
                _selectionKey = null;
                _presentedCategory = -1;
                _layoutDirty = true;
                _windowPlaced = false;
                _body.style.height = 0;
            }
            _shown = false; _closedApplied = true; _closedSwitch = _serverSwitch;
            return;
        }
        _closedApplied = false;
        bool minionDestination = GameMenuCatalog.IsMinionDestination("PetBook");
        // Captions are rebuilt on opening, on a language change, or when "PetBook" flips between a
        // minion and a normal destination.
        bool entryChanged = !_shown || _language != Localization.Language
            || _minionDestination != minionDestination;
        _minionDestination = minionDestination;
        if (entryChanged) RefreshCaptions();
        _shown = true; RefreshMailbox(entryChanged); LayoutClose(); LayoutCategories();
        _serverSwitch?.Refresh(); Select(_category); PlaceMenu();
    }

    /// <summary>
    /// Sets category captions, and for each catalog entry its caption, icon and tooltip. Minion
    /// destinations use their name as the tooltip. Resetting _categoryWidth forces LayoutCategories
    /// to measure the new text.
    /// </summary>
    private void RefreshCaptions()
    {
        _language = Localization.Language;
        for (int i = 0; i < CATEGORIES.Length; i++) _categoryLabels[i].text = Localize(CATEGORIES[i], char.ToUpperInvariant(CATEGORIES[i][0]) + CATEGORIES[i].Substring(1));
        foreach (var e in GameMenuCatalog.Entries)
        {
            string name = GameMenuCatalog.DestinationName(e.id, e.fallback);
            SetCaption(_destinationById[e.id], name);
            _rows[e.id].Q("icon").style.backgroundImage = Art(GameMenuCatalog.DestinationIcon(e.id, e.icon));
            _rows[e.id].tooltip = GameMenuCatalog.IsMinionDestination(e.id) ? name : Localize(e.id + ".detail", e.description);
        }
        _systemDirty = true;
        _categoryWidth = -1f;
    }

    /// <summary>
    /// Uses the same fit as the rows, but widths include tab padding, there is no minimum, and only
    /// position and width change. Example: tabs 500 wide with text totalling 400 gives each tab 20
    /// extra. It is skipped while width and font size are unchanged.
    /// </summary>
    private void LayoutCategories()
    {
        float width = _tabs.contentRect.width;
        float fontSize = _categoryLabels[0].resolvedStyle.fontSize;
        if (float.IsNaN(width) || width <= 0f || (width == _categoryWidth && fontSize == _categoryFont)) return;
        _categoryWidth = width; _categoryFont = fontSize;
        float natural = 0f;
        for (int i = 0; i < CATEGORIES.Length; i++)
        {
            var tab = _tabs[i];
            _categoryText[i] = Mathf.Ceil(_categoryLabels[i].MeasureTextSize(_categoryLabels[i].text, 0f,
                VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x)
                + tab.resolvedStyle.paddingLeft + tab.resolvedStyle.paddingRight;
            natural += _categoryText[i];
        }
        float gap = Mathf.Max(0f, width - natural) / CATEGORIES.Length;
        float textScale = natural > width ? width / natural : 1f;
        float left = 0f;
        foreach (int index in CategoryOrder)
        {
            float share = _categoryText[index] * textScale + gap;
            _tabs[index].style.left = left;
            _tabs[index].style.width = share;
            left += share;
        }
    }

    /// <summary>
    /// Both unread dots take the same display, so comparing the social dot is enough. The caption
    /// gains a count, such as "Mailbox (3)".
    /// </summary>
    private void RefreshMailbox(bool captionsChanged)
    {
        RefreshLocalPlayer();
        int unread = _localGeneral != null ? _localGeneral.MailUnread : 0;
        var display = unread > 0 && FeatureAvailable("Mailbox") ? DisplayStyle.Flex : DisplayStyle.None;
        if (_socialUnreadDot.style.display.value != display)
            _socialUnreadDot.style.display = _mailUnreadDot.style.display = display;
        // When captions were just rebuilt, RefreshCaptions has replaced the caption with the bare
        // name, so the count is reapplied even if unchanged.
        if (!captionsChanged && unread == _unread) return;
        _unread = unread;
        SetCaption(_destinationById["Mailbox"], GameMenuCatalog.DestinationName("Mailbox", "Mailbox") + (unread > 0 ? " (" + unread.ToString() + ")" : ""));
    }

    /// <summary>
    /// Skips work while safe area, screen size, canvas size, panel scale and server view all match
    /// the last placement. A zero-sized canvas leaves _windowPlaced false, so the next Refresh
    /// tries again.
    /// </summary>
    private void PlaceMenu()
    {
        var safeArea = Screen.safeArea;
        var screen = new Vector2(Screen.width, Screen.height);
        var canvas = _root.layout.size;
        float scale = _closeSettings.scale;
        if (_windowPlaced && safeArea == _windowSafe && screen == _windowPixels && canvas == _windowCanvas
            && scale == _windowScale && _placedServerSwitch == _serverSwitch) return;

        _windowSafe = safeArea;
        _windowPixels = screen;
        _windowCanvas = canvas;
        _windowScale = scale;
        _placedServerSwitch = _serverSwitch;
        _windowPlaced = canvas.x > 0f && canvas.y > 0f;
        _layoutDirty = true;
        _serverSwitch?.SetSafeArea(safeArea, screen);
        if (!_windowPlaced) return;

        // Converts the safe-area pixel rect to panel units by proportion. With a 2000×1000 screen
        // and a 1000×500 canvas, a safe-area x of 100 becomes 50. Max(1, …) keeps a zero screen
        // size from dividing by zero.
        var toolkitSafe = new Rect(
            safeArea.x * canvas.x / Mathf.Max(1f, screen.x),
            safeArea.y * canvas.y / Mathf.Max(1f, screen.y),
            safeArea.width * canvas.x / Mathf.Max(1f, screen.x),
            safeArea.height * canvas.y / Mathf.Max(1f, screen.y));
        PanelWindowSizing.PlaceImmediate(_menuSheet, toolkitSafe, canvas);
    }

    /// <summary>
    /// The close button's enabled state is pushed to InventoryPresentation only when it changes.
    /// </summary>
    private void LayoutClose()
    {
        var close = _closeButton;
        if (_closeEnabled != close.enabledInHierarchy)
        {
            _closeEnabled = close.enabledInHierarchy;
            InventoryPresentation.SetCloseEnabled(close, close.enabledSelf);
        }
        float scale = _closeSettings.scale * close.parent.worldTransform.lossyScale.x;
        // Only on phones: the captured DPI is used when it is non-negative, otherwise Screen.dpi.
        // A zero, negative, NaN or infinite DPI becomes 0.
        float dpi = UiScale.Phone
            ? (_closeCaptureDpi >= 0f ? _closeCaptureDpi : Screen.dpi)
            : 0f;
        if (!(dpi > 0f) || float.IsInfinity(dpi)) dpi = 0f;
        if (scale == _closeScale && dpi == _closeDpi) return;
        _closeScale = scale;
        _closeDpi = dpi;

        float safe = InventoryPresentation.LayoutClose(close, scale, dpi, 52f);
        _languageControl.Layout(scale);
        float languageRight = safe + PanelScaleControl.HeaderSpace(close) + 4f;
        // Header height is at least 64, the close safe size, and the language button's target
        // size. Close and language buttons sit at half of it, tabs end left of the language
        // button, and the body starts 1 unit above the header's bottom.
        float targetTop = Mathf.Max(64f, Mathf.Max(safe, MenuLanguageControl.TargetSize(scale)));
        close.style.top = _languageButton.style.top = targetTop / 2f;
        _languageButton.style.right = languageRight;
        _languageButton.style.width = _languageControl.ClosedWidth;
        _tabs.style.height = targetTop;
        for (int i = 0; i < CATEGORIES.Length; i++) { _tabs[i].style.top = -1; _tabs[i].style.height = targetTop; }
        LayoutAccountActions(scale);
        _tabs.style.right = languageRight + _languageControl.ClosedWidth + 4f;
        _body.style.top = targetTop - 1f;
        close.parent.style.height = targetTop + 120f;
    }

    /// <summary>
    /// While the menu is shown, the HUD canvas is forced to sorting order -2 with override on so it
    /// sits behind the menu. The saved values are restored afterwards, and a repeated request is a
    /// no-op.
    /// </summary>
    void SetHudBehindMenu(bool behind) {
        if (_hudCanvas == null || _hudLowered == behind) return;
        _hudLowered = behind;
        if (behind) { _hudCanvas.overrideSorting = true; _hudCanvas.sortingOrder = -2; }
        else { _hudCanvas.sortingOrder = _hudOrder; _hudCanvas.overrideSorting = _hudOverride; }
    }

    /// <summary>
    /// Keys are looked up as "ui.game_menu." plus key in the current language. A missing language
    /// or key yields the fallback.
    /// </summary>
    private static string Localize(string key, string fallback)
    {
        return Localization.Dictionary.TryGetValue(Localization.Language, out var language)
            && language.TryGetValue("ui.game_menu." + key, out var value) ? value : fallback;
    }

    /// <summary>
    /// Component lookups are cached per local player object and redone only when it changes. All
    /// three are cleared while no player exists.
    /// </summary>
    private void RefreshLocalPlayer()
    {
        var owner = ObjectHelper.Current;
        var player = owner != null ? owner.LocalPlayerObject : null;
        if (player == null) {
            _localPlayer = null; _localGeneral = null; _localGuild = null;
            return;
        }
        if (player == _localPlayer) return;
        _localPlayer = player;
        _localGeneral = player.GetComponent<PlayerGeneral>();
        _localGuild = player.GetComponent<PlayerGuild>();
    }

    /// <summary>
    /// Ids without a rule are available exactly when they are catalog entries. With "minions_v1"
    /// on, cosmetics are hidden, PetBook needs "minions_window", and the pet list needs an owned
    /// service. With it off, the pet list needs at least one living pet.
    /// </summary>
    private bool Available(string id)
    {
        if (id == "AccountNickname" || id == "AccountServer")
            return _accountActionsBound;
        if (id == "MyAccount" && _accountActionsBound) return false;
        if (id == "Mailbox") return FeatureAvailable(id);
        if (id == "Difficulty")
            return DifficultyPanelController.CanOpenTierPanel;
        if (id == "PvPInstance" && ArenaPark.Parked) return false;
        if (id == "MapBosses")
        {
            RefreshLocalPlayer();
            var orbEvents = _localGeneral != null ? _localGeneral.OrbEvents : null;
            return orbEvents != null && orbEvents.featureKnown
                && (FeatureStateReader.ShowOrbPresentation || orbEvents.enabled);
        }
        if (id == "OpenCosmetics" || id == "PetBook"
                || id == "PetMenuMinimap")
        {
            RefreshLocalPlayer();
            bool hub = _localGeneral != null && _localGeneral.FeatureOn("minions_v1");
            if (id == "OpenCosmetics") return !hub;
            if (id == "PetBook") return !hub || _localGeneral.FeatureOn("minions_window");
            return hub ? ObjectHelper.HasAnyOwnedService(_localGeneral)
                : _localGeneral != null && _localGeneral.pets_alive_UID.Count > 0;
        }
        if (id == "PotionInfusion")
        { RefreshLocalPlayer(); return _localGeneral == null || !_localGeneral.FeatureOn("crafting_stations_v1"); }
        if (id == "Crafting") { RefreshLocalPlayer(); return !CraftingData.MenuGone(_localGeneral); }
        if (id == "MyGuild") { RefreshLocalPlayer(); return _localGuild != null && _localGuild.PlayerGuildID > 0; }
        if (id == "Bestiary") { RefreshLocalPlayer(); return BestiaryEntryPoints.Available(_localGeneral); }
        if (id == "Music") return MusicPlayerWindowController.CanOpen;
        return GameMenuCatalog.Entries.Any(item => item.id == id);
    }

    /// <summary>
    /// Skills and ActiveEvents ignore the available argument and use their own checks. Other ids
    /// use the supplied availability, or compute it, combined with the direct-use gate.
    /// </summary>
    bool CanUse(string id, bool? available = null)
    {
        if (id == "AccountNickname" || id == "AccountServer")
            return CanUseAccountAction(id);
        if (id == "Skills")
            return SkillsPanelController.Instance != null && _canUseDirect();
        if (id == "ActiveEvents") return _canUseDirect() && _activeEvents != null && _activeEvents.CanPresent;
        return (available ?? Available(id)) && _canUseDirect();
    }

    /// <summary>
    /// Switching to another category closes an open exit dialog. The selected tab class is toggled
    /// only when the presented category differs, and the title copies the selected tab's caption.
    /// </summary>
    private void Select(int category)
    {
        if (_category != category) CloseExitDialog(false);
        _category = category;
        RefreshAccountControls();
        bool changed = _presentedCategory != category;
        if (changed) {
            for (int i = 0; i < CATEGORIES.Length; i++) _tabs[i].EnableInClassList("ll-tab-selected", i == category);
            _layoutDirty = true;
        }
        Present(changed); LayoutDestinations(); _categoryTitle.text = _categoryLabels[category].text;
    }

    /// <summary>
    /// Feature flags are re-read only when the player or its enabledFeatures string changes. Any id
    /// other than "Mailbox" returns the potion-infusion flag.
    /// </summary>
    private bool FeatureAvailable(string id)
    {
        RefreshLocalPlayer(); var general = _localGeneral; string features = general != null ? general.enabledFeatures : null;
        if (_featurePlayer != general || _features != features)
        {
            _featurePlayer = general;
            _features = features;
            _mailAvailable = general != null && general.FeatureOn("mail_v1");
            _infusionAvailable = general != null && general.FeatureOn("potion_infusion_v1");
        }
        return id == "Mailbox" ? _mailAvailable : _infusionAvailable;
    }

    /// <summary>
    /// Exit controls are refreshed only when marked dirty, or when the category, account binding or
    /// permission state differs from the last refresh.
    /// </summary>
    private void RefreshAccountControls()
    {
        bool allowed = CanUseAccountAction("AccountLogout") || CanUseAccountAction("AccountQuit");
        if (!_systemDirty && _systemCategory == _category && _systemBound == _accountActionsBound
            && _systemAllowed == allowed) return;
        _systemDirty = false;
        _systemCategory = _category;
        _systemBound = _accountActionsBound; _systemAllowed = allowed;
        RefreshSystemControls(); _layoutDirty = true;
    }

    /// <summary>
    /// Nickname and server open without closing the menu. Panels already built open first and the
    /// menu then closes. Standard windows close the menu and queue construction. Other destinations
    /// open right after the menu closes.
    /// </summary>
    private void Invoke(string name, bool fromQuickNavigation = false)
    {
        if ((!_shown && !fromQuickNavigation) || _exitOpen || !Available(name)
                || !(fromQuickNavigation ? QuickNavigationCanUse(name) : CanUse(name)))
            return;
        CancelPendingDestination();
        if (name == "AccountNickname" || name == "AccountServer") { _openDestination(name); return; }
        if (IsBuilt(name)) { _openDestination(name); CloseMenu(); Refresh(); return; }
        CloseMenu();
        if (IsStandardWindowDestination(name))
        {
            QueueDestination(name, fromQuickNavigation, () => { _openDestination(name); Refresh(); });
            return;
        }
        _openDestination(name); Refresh();
    }

    /// <summary>
    /// The callback clears the handle before anything else. It then rechecks that the component
    /// still exists (Unity's == null), that no exit dialog is open, and that the destination is
    /// still usable, because these can change before the build runs.
    /// </summary>
    private void QueueDestination(string name, bool fromQuickNavigation, Action construct)
    {
        CancelPendingDestination();
        CloseMenu();
        _pendingDestination = PanelWindowSizing.QueueBuild(_closeSettings, () =>
        {
            _pendingDestination = null;
            if (this == null || _exitOpen || !(fromQuickNavigation
                    ? QuickNavigationCanUse(name) : CanUse(name))) return;
            construct();
        });
    }

    /// <summary>
    /// Ids not listed here count as not built, so Invoke closes the menu before opening them.
    /// </summary>
    bool IsBuilt(string id) => id switch {
        "ActiveEvents" => _activeEvents != null && _activeEvents.IsBuilt,
        "OpenBag" => ItemsWindowController.IsBuilt,
        "Armory" => ArmoryPanelController.Instance != null && ArmoryPanelController.Instance.IsBuilt,
        "MyStats" => PlayerStatsPanelController.IsBuilt,
        "Skills" => SkillsPanelController.IsBuilt,
        "Difficulty" => DifficultyPanelController.IsBuilt,
        "Achivements" => AchievementPanelController.IsBuilt,
        "Titles" => TitlesPanelController.IsBuilt,
        "Quests" => QuestsPanelController.IsBuilt,
        "Crafting" => CraftingController.IsBuilt,
        "PotionInfusion" => PotionInfusionPanelController.IsBuilt,
        "fish" => FishBookUIController.IsBuilt,
        "DailyRewards" => DailyLoginUIController.IsBuilt,
        "FriendsSection" => FriendsPanelController.IsBuilt,
        "MyGuild" => GuildPanelController.IsBuilt,
        "Mailbox" => MailboxController.IsBuilt,
        "ChatBtn" => ChatPanelController.IsBuilt,
        "Configurations" => SettingsPanelController.IsBuilt,
        "OpenCosmetics" => PetsShopController.IsBuilt,
        "SkinBook" => SkinBookPanelController.IsBuilt,
        "PetBook" => PetBookController.IsBuilt,
        "Professions" => ProfessionsPanelController.IsBuilt,
        "OpenPremiumShop" or "GemStore" => ShopController.IsBuilt,
        _ => false
    };

    static bool IsStandardWindowDestination(string id)
        => id != "MyAccount" && id != "PvPInstance"
            && id != "PetMenuMinimap" && id != "MapBosses";

    /// <summary>
    /// Safe to call with nothing pending; the handle is always cleared afterwards.
    /// </summary>
    void CancelPendingDestination()
    {
        _pendingDestination?.Dispose();
        _pendingDestination = null;
    }
    void OnDisable() { CancelPendingDestination(); CloseMenu(); }
    private readonly Dictionary<Type, Component> _panelCache = new Dictionary<Type, Component>();
    /// <summary>
    /// Results are cached per type, and a cached component that Unity has destroyed is searched
    /// again. The search covers the owner's children, inactive ones included, then every root
    /// object of its scene. Misses are not cached, and there is no result without a current owner.
    /// </summary>
    internal T FindDestination<T>() where T : Component
    {
        if (_panelCache.TryGetValue(typeof(T), out var cached) && cached != null) return (T)cached;
        var owner = ObjectHelper.Current;
        if (owner == null) return default;
        var used = owner.GetComponentInChildren<T>(true);
        if (used == null) used = owner.gameObject.scene.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<T>(true)).FirstOrDefault();
        if (used != null) _panelCache[typeof(T)] = used;
        return used;
    }
    internal void OpenSettings() => SettingsPanelController.Instance?.Open();
    internal void OpenDifficulty() => _openDifficulty();
    internal void OpenActiveEvents() => _activeEvents?.Show();
    internal void OpenHudPanel(string panel) => ShowHudPanel(panel);
    internal void OpenAccount(string id) => InvokeAccountAction(id);
    /// <summary>
    /// After opening the bag, the tutorial popup is told the "OpenBag" destination was activated,
    /// if one exists.
    /// </summary>
    internal void OpenItems() { _openItems(); ObjectHelper.Current?.tutorialPopup?.NotifyDestinationActivated("OpenBag"); }
    /// <summary>
    /// A pending destination is cancelled only when the menu was open, so closing an already closed
    /// menu leaves a window queued from quick navigation alive. An open "menu" or "exit" HUD panel
    /// is also cleared.
    /// </summary>
    public void CloseMenu() {
        _languageControl?.Close();
        if (_nativeShown) CancelPendingDestination();
        CloseExitDialog(false); _nativeShown = false;
        var hud = ObjectHelper.Current != null ? ObjectHelper.Current.GetComponent<HudRuntimeController>() : null;
        if (hud?.View != null) { if (hud.View.OpenPanel == "menu" || hud.View.OpenPanel == "exit") hud.View.ShowPanel(""); }
        Refresh();
    }
    /// <summary>
    /// Any queued destination is cancelled first. The request is refused while the direct-use gate
    /// fails.
    /// </summary>
    public void OpenMenu()
    {
        CancelPendingDestination();
        if (!_canUseDirect()) return;
        _nativeShown = true; Refresh();
    }
    /// <summary>
    /// The menu starts on category 1, which CategoryOrder places leftmost. A negative
    /// _closeCaptureDpi makes LayoutClose read Screen.dpi.
    /// </summary>
    private int _category = 1, _refreshRuns; private float _closeScale, _closeCaptureDpi = -1f, _closeDpi = -1f;
    private readonly float[] _categoryText = new float[CATEGORIES.Length];
    /// <summary>
    /// -1 never matches a real width or font size, so the first LayoutCategories call always
    /// measures.
    /// </summary>
    private float _categoryWidth = -1f, _categoryFont = -1f;
    private GameObject _localPlayer;
    private PlayerGeneral _localGeneral;
    private PlayerGuild _localGuild;
}
