/*
 * Installs and runs a full-screen settings window built from the owner's layout asset. Install
 * creates a host object under the owner with its own panel settings at sorting order 100. Bind
 * then wires the SettingsSource model, a SettingsView and the strikes and bug-report child panels
 * into that document. Open registers the window with MenuEscape and the event system, and Hide
 * undoes both and puts back any sorting order raised by OpenAbove. While shown, LateUpdate
 * reapplies the screen viewport, ticks the view and routes Esc, but pauses whenever a child panel
 * is on screen.
 */
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The account settings panel: a full-screen window with a navigation
/// rail, closed by Esc through the escape registry.</summary>
public sealed class SettingsPanelController : MonoBehaviour
{
    private SettingsSource source;
    private SettingsView view;
    private UIDocument document;
    private PanelSettings ownedSettings;
    private bool shown;
    private bool inputRegistered;
    private bool phone;
    private BugReportPanelController bugReport;
    /// <summary>
    /// Language the close tooltips were last labelled in; setting it to null forces the next
    /// RefreshCloseTooltips to relabel them.
    /// </summary>
    private string localizedLanguage;
    // Raised so the window renders above other overlays; restored at close.
    private const float GuestSaveSortingOrder = 200f;
    /// <summary>
    /// Sorting order saved before OpenAbove raised it; null when nothing is raised, so a second
    /// raise keeps the first saved value.
    /// </summary>
    private float? savedSortingOrder;
    /// <summary>
    /// Last inputs applied by SetViewport; EnsureView resets this to default so a rebuilt view
    /// always receives the viewport again.
    /// </summary>
    private (Vector2 pixels, Rect safePixels, float uiFactor, bool phone) viewportInputs;

    public static SettingsPanelController Instance { get; private set; }

    public SettingsView View => view;
    public bool IsShown => shown;
    public float SortingOrder => MenuEscape.SortingOrderOf(document);
    /// <summary>
    /// True only when an instance exists, is hidden, and its view root is attached to a live panel.
    /// </summary>
    public static bool IsBuilt =>
        Instance != null && !Instance.shown && Instance.view != null
        && Instance.view.Root != null && Instance.view.Root.panel != null;

    public static void InstallBugReport(UserConfigs owner)
    {
        // Skips the work when both child panels already have instances.
        if (BugReportPanelController.Instance != null && StrikesPanelController.Instance != null)
        {
            return;
        }
        if (owner == null || owner.SettingsLayout == null)
        {
            return;
        }
        var panelSettings = ObjectHelper.FindSharedPanelSettings();
        if (panelSettings == null)
        {
            return;
        }
        // The layout is loaded into a temporary host only long enough for the strikes and
        // bug-report installers to run, then the host is destroyed.
        var host = new GameObject("Bug report layout installer");
        var document = host.AddComponent<UIDocument>();
        document.panelSettings = panelSettings;
        document.visualTreeAsset = owner.SettingsLayout;
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        StrikesPanelController.Install(document);
        BugReportPanelController.Install(document);
        Destroy(host);
    }

    public static void Install(UserConfigs owner)
    {
        // Returns when there is no layout, or when a controller already exists under the owner,
        // inactive children included, so each owner gets at most one window.
        if (owner.SettingsLayout == null || owner.GetComponentInChildren<SettingsPanelController>(true) != null)
        {
            return;
        }

        var panelSettings = ObjectHelper.FindSharedPanelSettings();
        if (panelSettings == null)
        {
            return;
        }

        var host = new GameObject("SettingsV3");
        host.transform.SetParent(owner.transform, false);
        var controller = host.AddComponent<SettingsPanelController>();
        // The created settings are kept in ownedSettings so OnDestroy can destroy them; order 100
        // is below the 200 that OpenAbove raises to.
        controller.ownedSettings = UiScale.CreateSettings(panelSettings);
        controller.ownedSettings.sortingOrder = 100f;
        var document = host.AddComponent<UIDocument>();
        document.panelSettings = controller.ownedSettings;
        document.visualTreeAsset = owner.SettingsLayout;
        controller.Bind(document, owner, UiScale.Phone);
    }

    /// <summary>Binds the window to its owner and an installed layout document.</summary>
    public void Bind(UIDocument target, UserConfigs owner, bool phone)
    {
        StrikesPanelController.Install(target);
        bugReport = BugReportPanelController.Install(target);
        // The bug-report element starts hidden inside this window.
        target.rootVisualElement.Q("bug-report").style.display = DisplayStyle.None;
        Instance = this;
        source = new SettingsSource(owner);
        document = target;
        PopupBackdropSkin.Apply(target.rootVisualElement);
        this.phone = phone;
        // The saved fps preference is replayed before the view is built.
        source.RestoreFps();
        view = new SettingsView(target.rootVisualElement, source, phone, Close, BeginLayout);
        localizedLanguage = null;
        RefreshCloseTooltips();
        // The root ignores picking, and the window starts hidden, so the closed window does not
        // block input.
        target.rootVisualElement.pickingMode = PickingMode.Ignore;
        view.Root.style.display = DisplayStyle.None;
        view.SetPresentationShown(false);
    }

    public void Open()
    {
        // EnsureView may rebuild the view; if it fails there is no document, source or "settings"
        // element, and the window stays closed.
        if (!EnsureView())
        {
            return;
        }
        shown = true;
        // The visibility check and sorting-order callback read live state, so MenuEscape always
        // sees the current values.
        MenuEscape.Register(
            this,
            EscapeLayer.Window,
            () => shown,
            null,
            () => MenuEscape.SortingOrderOf(document));
        view.Root.style.display = DisplayStyle.Flex;
        view.SetPresentationShown(true);
        view.Refresh();
        RefreshCloseTooltips();
        // inputRegistered keeps this to one registration per open, matched by one unregister in
        // Hide.
        if (!inputRegistered && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.RegisterUIWindow();
            inputRegistered = true;
        }
    }

    private void RefreshCloseTooltips()
    {
        if (view == null)
        {
            return;
        }
        var language = LocalizationManager.Language;
        // Relabels only when the language changed since the last call.
        if (language == localizedLanguage)
        {
            return;
        }
        localizedLanguage = language;
        var label = ArmoryLocalizationHelper.LocalizeWithFallback("ui.close", "Close");
        var close = view.Root.Q<Button>("settings-close");
        if (close != null)
        {
            close.tooltip = label;
        }
        var dismiss = view.Root.Q<Button>("settings-dismiss");
        if (dismiss != null)
        {
            dismiss.tooltip = label;
        }
    }

    private bool EnsureView()
    {
        if (document == null || source == null)
        {
            return false;
        }
        var root = document.rootVisualElement;
        var panelRoot = root?.Q("settings");
        if (panelRoot == null)
        {
            return false;
        }
        // Keeps the view when it still wraps the current "settings" element; otherwise the old
        // view releases input and is disposed before a new one is built.
        if (view != null && view.Root == panelRoot)
        {
            return true;
        }
        if (view != null)
        {
            view.ReleaseInput();
            view.Dispose();
        }
        view = new SettingsView(root, source, phone, Close, BeginLayout);
        localizedLanguage = null;
        RefreshCloseTooltips();
        root.pickingMode = PickingMode.Ignore;
        viewportInputs = default;
        return true;
    }

    public void OpenKeyboard()
    {
        Open();
        view.Select("keyboard");
    }

    /// <summary>Opens the account page above other overlays for the guest save.</summary>
    public void OpenGuestSave()
    {
        const string page = "account";
        OpenAbove(page);
    }

    public void OpenAbove(string page)
    {
        // Example: installed at 100, the order is saved as 100 and raised to 200; a repeat call
        // finds 200, which is not below 200, and leaves the saved 100 untouched.
        if (document != null && document.panelSettings != null
            && document.panelSettings.sortingOrder < GuestSaveSortingOrder)
        {
            if (savedSortingOrder == null)
            {
                savedSortingOrder = document.panelSettings.sortingOrder;
            }
            document.panelSettings.sortingOrder = GuestSaveSortingOrder;
        }
        Open();
        // Open can fail and leave shown false; in that case the raised order is put back right
        // away.
        if (shown)
        {
            view.Select(page);
        }
        else
        {
            RestoreSortingOrder();
        }
    }

    private void RestoreSortingOrder()
    {
        if (savedSortingOrder == null)
        {
            return;
        }
        if (document != null && document.panelSettings != null)
        {
            document.panelSettings.sortingOrder = savedSortingOrder.Value;
        }
        savedSortingOrder = null;
    }

    internal void OpenQuickAccess()
    {
        // Opens only when hidden, so an open window is neither registered nor refreshed again.
        if (!shown)
        {
            Open();
        }
        if (shown)
        {
            view.ShowQuickAccess();
        }
    }

    public void OpenBugReport()
    {
        bugReport?.OpenFromSettings(this);
    }

    public void Close()
    {
        if (!shown)
        {
            return;
        }
        Hide();
    }

    private void Hide()
    {
        // Teardown mirrors Open, and RestoreSortingOrder also drops any order raised by OpenAbove.
        shown = false;
        view.SetPresentationShown(false);
        view.Dismiss();
        view.ReleaseInput();
        view.Root.style.display = DisplayStyle.None;
        RestoreSortingOrder();
        if (inputRegistered && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.UnregisterUIWindow();
        }
        // Cleared even when the event system is gone, so the next Open registers afresh.
        inputRegistered = false;
    }

    /// <summary>Closes settings and hands the HUD to its layout edit menu.</summary>
    private void BeginLayout()
    {
        // Hud is null without a living local player; then settings stay open and nothing happens.
        var hud = source.Hud;
        if (hud == null)
        {
            return;
        }
        Close();
        hud.BeginEditWithMenu();
    }

    /// <summary>Applies the display viewport; skipped while the inputs are unchanged.</summary>
    public void SetViewport(Vector2 pixels, Rect safePixels)
    {
        // UiScale.Factor and Phone are part of the key, so a scale change reapplies the viewport
        // even when screen size is unchanged.
        var next = (pixels, safePixels, UiScale.Factor, UiScale.Phone);
        if (viewportInputs == next)
        {
            return;
        }
        viewportInputs = next;
        // Configures this document's panel settings, which are ownedSettings when the window was
        // made by Install.
        var uiFactor = UiScale.ConfigureViewport(document.panelSettings, pixels, safePixels);
        view.SetViewport(pixels, safePixels, uiFactor);
    }

    private void LateUpdate()
    {
        // Yield to the child panels (bug report, strikes) while they are shown.
        if (!shown || (bugReport != null && (bugReport.IsShown || bugReport.IsOpening))
            || (StrikesPanelController.Instance != null && StrikesPanelController.Instance.IsShown))
        {
            return;
        }
        SetViewport(new Vector2(Screen.width, Screen.height), Screen.safeArea);
        view.Tick();
        RefreshCloseTooltips();
        // Esc is left alone when the view consumes it or MenuEscape gives it to another owner; if
        // view.Dismiss closes an inner layer, that is all it does, and otherwise the window
        // closes.
        if (Input.GetKeyDown(KeyCode.Escape) && !view.ConsumesEscape
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Window)
            && !view.Dismiss())
        {
            Close();
        }
    }

    private void OnDisable()
    {
        // Disabling the object closes an open window.
        Close();
    }

    private void OnDestroy()
    {
        if (view != null)
        {
            // The window can be destroyed while still open; hide it first so
            // input and sorting order are released.
            if (shown)
            {
                Hide();
            }
            view.Dispose();
        }
        if (Instance == this)
        {
            Instance = null;
        }
        // Drops the escape registration so MenuEscape keeps no reference to this destroyed
        // controller.
        MenuEscape.Unregister(this);
        if (ownedSettings != null)
        {
            // Only settings created by Install are destroyed here, since ownedSettings stays null
            // when Bind is called directly.
            Destroy(ownedSettings);
        }
    }
}
