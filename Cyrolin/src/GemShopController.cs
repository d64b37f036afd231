/*
 * Builds and drives a gem purchase overlay made with UI Toolkit, and defines a plain holder of
 * offer facts for it. Install adds a child object with the controller, a UIDocument and its own
 * copy of the shared PanelSettings, then Bind wraps the document root in a GemShopView wired to
 * Purchase and Close. Open and Close switch the view's display, animation and focus, and pair
 * RegisterUIWindow with UnregisterUIWindow on EventSystemManager. While shown, LateUpdate handles
 * Escape, refreshes the rows and lays out the window again only when the screen inputs change.
 * Rows are rebuilt from store.ReadGemShop only when forced or when the captured shop inputs
 * differ; otherwise the view only ticks.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Gem purchase UI.
/// </summary>
public sealed class GemShopController : MonoBehaviour
{
    private IAPmanager store;
    private UIDocument document;
    private PanelSettings ownedSettings;
    private GemShopView view;
    private bool shown;
    /// <summary>
    /// Last screen size, safe area, panel scale and phone flag that LayoutWindow used; Bind clears
    /// it so a new view gets laid out.
    /// </summary>
    private (Vector2, Rect, float, bool) viewportInputs;
    public bool IsShown => shown;

    /// <summary>
    /// Does nothing when the owner, its IAPmanager or its layout is missing, when any controller
    /// already sits under the owner (inactive ones included), or when no shared settings exist, so
    /// repeated calls add at most one controller.
    /// </summary>
    public static void Install(ObjectHelper owner)
    {
        if (owner == null || owner.IAPmanager == null || owner.IAPmanager.GemShopLayout == null)
            return;
        if (owner.GetComponentInChildren<GemShopController>(true) != null)
            return;
        PanelSettings shared = ObjectHelper.FindSharedPanelSettings();
        if (shared == null)
            return;

        GameObject host = new GameObject("GemShop");
        host.transform.SetParent(owner.transform, false);
        GemShopController controller = host.AddComponent<GemShopController>();
        controller.store = owner.IAPmanager;
        // The controller owns this copy and destroys it in OnDestroy.
        controller.ownedSettings = UiScale.CreateSettings(shared);
        ConfigurePanel(controller.ownedSettings, UiScale.PanelScale(Screen.width));
        controller.ownedSettings.sortingOrder = 100f;
        controller.document = host.AddComponent<UIDocument>();
        controller.document.panelSettings = controller.ownedSettings;
        controller.document.visualTreeAsset = owner.IAPmanager.GemShopLayout;
        controller.Bind(controller.document, controller.store);
    }

    public static void ConfigurePanel(PanelSettings settings, float density) { UiScale.ConfigureMenu(settings, 0f); }

    public void Bind(UIDocument target, IAPmanager manager)
    {
        // Closing and releasing first keeps the window registration balanced and removes callbacks
        // from an old root before new ones are added.
        Close();
        ReleaseView();
        viewportInputs = default;
        document = target; store = manager;
        view = new GemShopView(document.rootVisualElement, Purchase, Close);
        // The document root ignores picking, so pointer input outside the shop passes through; the
        // shop root is made focusable so it can receive key events.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        view.Root.focusable = true;
        // Trickle-down lets Escape be seen before child elements handle it; ReleaseView must
        // unregister with the same phase.
        view.Root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        view.Root.RegisterCallback<NavigationCancelEvent>(OnCancel, TrickleDown.NoTrickleDown);
        view.Root.style.display = DisplayStyle.None;
        RefreshAt(true, Time.unscaledTime);
    }

    /// <summary>
    /// Returns false when no controller exists under the owner or it has no bound view.
    /// </summary>
    public static bool TryOpen(ObjectHelper owner)
    {
        GemShopController controller = owner != null
            ? owner.GetComponentInChildren<GemShopController>(true) : null;
        if (controller == null || controller.view == null)
            return false;

        controller.Open();
        return true;
    }

    /// <summary>
    /// Presents the authored surface, binding the executed document first when
    /// the host created the controller before host-owned UI construction.
    /// </summary>
    public void Open()
    {
        // When the document's "gemShop" element is no longer the bound root, the view is rebuilt
        // on the current tree before showing.
        if (view != null && document != null
            && view.Root != document.rootVisualElement.Q("gemShop"))
            Bind(document, store);
        // Returning while shown keeps RegisterUIWindow to one call per opening.
        if (view == null || shown)
            return;

        shown = true;
        view.Root.style.display = DisplayStyle.Flex;
        view.SetAnimationActive(true);
        LayoutWindow();
        if (EventSystemManager.Instance != null)
            EventSystemManager.Instance.RegisterUIWindow();
        RefreshAt(true, Time.unscaledTime);
        view.Root.Focus();
        // Asks for focus again after a short scheduled delay, but only if the window is still open
        // by then.
        view.Root.schedule.Execute(() =>
        {
            if (shown)
                view.Root.Focus();
        }).ExecuteLater(1);
    }

    public void Close()
    {
        if (!shown)
            return;

        shown = false;
        view.SetAnimationActive(false);
        // Blurs only focus inside the shop, leaving focus elsewhere untouched.
        if (view.Root.focusController?.focusedElement is VisualElement focus
            && (focus == view.Root || view.Root.Contains(focus)))
            focus.Blur();
        view.Root.style.display = DisplayStyle.None;
        if (EventSystemManager.Instance != null)
            EventSystemManager.Instance.UnregisterUIWindow();
    }

    private void OnKeyDown(KeyDownEvent evt)
    {
        // Escape closes only when MenuEscape grants the window layer to this controller; otherwise
        // the event keeps travelling.
        if (!shown || evt.keyCode != KeyCode.Escape
            || !MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
            return;

        Close();
        evt.StopPropagation();
        evt.PreventDefault();
    }

    private void OnCancel(NavigationCancelEvent evt)
    {
        if (!shown)
            return;

        Close();
        evt.StopPropagation();
        evt.PreventDefault();
    }

    private void LateUpdate()
    {
        if (!shown)
            return;

        // Escape is also polled through Input, behind the same MenuEscape check.
        if (Input.GetKeyDown(KeyCode.Escape)
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            Close();
            return;
        }
        view.SetAnimationActive(true);
        Refresh();
        LayoutWindow();
    }

    private void LayoutWindow()
    {
        // Pixel values are divided by the panel scale to get panel units; with scale 2, a
        // 1080-pixel-wide safe area becomes 540.
        float scale = document.panelSettings.scale;
        Rect safeArea = Screen.safeArea;
        var inputs = (new Vector2(Screen.width, Screen.height), safeArea, scale, UiScale.Phone);
        if (inputs == viewportInputs)
            return;
        viewportInputs = inputs;

        // Screen dpi is passed only on phones, and 0 otherwise.
        view.LayoutClose(scale, UiScale.Phone ? Screen.dpi : 0f);
        view.SetSafeArea(
            new Rect(safeArea.x / scale, safeArea.y / scale, safeArea.width / scale, safeArea.height / scale),
            new Vector2(Screen.width / scale, Screen.height / scale));
    }

    private void Purchase(int index)
    {
        // While guest checkout is locked, the view shows the reason and no purchase is requested.
        if (store.GuestCheckoutLocked)
        {
            view.ShowGuestLockReason();
            return;
        }

        store.RequestGemPurchase(index);
        // Forced so the rows rebuild at once instead of waiting for the captured inputs to change.
        RefreshAt(true, Time.unscaledTime);
    }

    private void Refresh()
    {
        RefreshAt(false, Time.unscaledTime);
    }

    private readonly IAPmanager.ShopInputs shopInputs = new IAPmanager.ShopInputs();

    /// <summary>
    /// Receives the rendering-frame clock. Rebuilds the reusable rows when forced
    /// or when the captured shop inputs change; otherwise only ticks the view.
    /// </summary>
    private void RefreshAt(bool force, float now)
    {
        if (view == null || store == null)
            return;
        // Capture runs even when forced, so later comparisons start from current inputs.
        bool changed = shopInputs.Capture(store, null);
        if (force || changed)
            view.RefreshAt(store.ReadGemShop(), now);
        else
            view.Tick(now);
    }

    private void OnDisable()
    {
        Close();
    }

    /// <summary>
    /// Besides closing, releases the view's callbacks and destroys the PanelSettings copy made in
    /// Install.
    /// </summary>
    private void OnDestroy()
    {
        Close();
        ReleaseView();
        if (ownedSettings != null)
            Destroy(ownedSettings);
    }

    private void ReleaseView()
    {
        if (view == null)
            return;
        view.Root.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        view.Root.UnregisterCallback<NavigationCancelEvent>(OnCancel, TrickleDown.NoTrickleDown);
        view.Dispose();
        view = null;
    }
}

/// <summary>Safe-to-present gem offer facts.</summary>
public sealed class GemShopSnapshot
{
    /// <summary>
    /// Looks up the key under the "ui.gem_shop." prefix, passing the fallback text alongside it.
    /// </summary>
    public static string Text(string key, string fallback)
        => ArmoryLocalizationHelper.LocalizeWithFallback("ui.gem_shop." + key, fallback);

    /// <summary>
    /// The four arrays are parallel, one slot per offer, indexed like the Purchase argument.
    /// </summary>
    public readonly string[] Prices = new string[4];
    public readonly bool[] Available = new bool[4];
    public readonly Func<string>[] ResolvePrices
        = new Func<string>[4];
    public string SupportReasonCode = "";
    public string SupportRefusalText = "";
    public string Balance = "—";
    public string Title = Text("default.title", "Store prices unavailable");
    public string Detail = Text(
        "default.detail", "Prices appear after the store connects.");
    public Func<string> ResolveTitle;
    public Func<string> ResolveDetail;
    public bool Pending;
    public bool Web;
    public bool GuestLocked;
    public bool ShowContactSupport;
    public static readonly string[] ReferencePrices = { "2 USD", "7 USD", "15 USD", "35 USD" };
}
