/*
 * Hosts a UI Toolkit trade post panel for an ObjectHelper owner and keeps it bound to an offline
 * or networked trade service. TryOpen calls Ensure, which builds a child GameObject with its own
 * PanelSettings and a UIDocument from the "TradePostPanel" resource, then binds it through
 * BindAutomatic. Bind disposes any earlier model, view and service, then builds a TradePostModel
 * whose feature checks and actions read the owner's local player at call time, plus a
 * TradePostView over it. Each LateUpdate rebinds when the Mirror client state or the local player
 * changes, ticks model and service, and reapplies sizing after screen or scale changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class TradePostController : MonoBehaviour
{
    /// <summary>
    /// One controller per owner: Ensure reuses an entry, Bind overwrites it, and OnDestroy releases
    /// it through HelperOwners.Release.
    /// </summary>
    private static readonly Dictionary<ObjectHelper, TradePostController> Owners = new Dictionary<ObjectHelper, TradePostController>();
    private ObjectHelper helper;
    private UIDocument document;
    private PanelSettings settings;
    /// <summary>
    /// automaticBinding is set only by BindAutomatic and lets LateUpdate rebind by itself;
    /// wasOnline is the Mirror client state at the last automatic bind.
    /// </summary>
    private bool shown, registered, ownsSettings, automaticBinding, wasOnline;
    /// <summary>
    /// Last applied viewport inputs, compared in LateUpdate to detect screen or scale changes.
    /// </summary>
    private int lastWidth, lastHeight;
    private float lastScale;
    private Rect lastSafeArea;
    public TradePostModel Model { get; private set; }
    public TradePostView View { get; private set; }
    public bool IsShown => shown;
    public string LastAdapter { get; private set; }

    /// <summary>
    /// Returns false for a null owner or when Ensure cannot build the panel.
    /// </summary>
    public static bool TryOpen(ObjectHelper owner, TradeTab tab)
    {
        if (owner == null) return false;
        var controller = Ensure(owner);
        if (controller == null) return false;
        controller.Open(tab);
        return true;
    }

    private static TradePostController Ensure(ObjectHelper owner)
    {
        // A destroyed Unity controller compares equal to null, so a stale entry is rebuilt instead
        // of reused.
        if (Owners.TryGetValue(owner, out var controller) && controller != null) return controller;
        var shared = ObjectHelper.FindSharedPanelSettings();
        var tree = Resources.Load<VisualTreeAsset>("TradePostPanel");
        // Nothing is created when the shared settings, the tree asset or the item database is
        // missing.
        if (shared == null || tree == null || owner.ItemDatabase == null) return null;
        var host = new GameObject("TradePostV3");
        host.transform.SetParent(owner.transform, false);
        controller = host.AddComponent<TradePostController>();
        controller.ownsSettings = true;
        // These settings are created here, so ownsSettings makes OnDestroy destroy them.
        controller.settings = UiScale.CreateSettings(shared); controller.settings.sortingOrder = 110f;
        controller.document = host.AddComponent<UIDocument>();
        controller.document.panelSettings = controller.settings; controller.document.visualTreeAsset = tree;
        controller.BindAutomatic(owner); return controller;
    }

    public static ITradePostService CreateService(ObjectHelper owner, bool online)
    {
        if (!online) return new TradePostOfflineService(owner, InventoryGridView.Season);
        var player = owner.LocalPlayerObject != null ? owner.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
        if (player != null) return new TradePostNetworkService(player, owner);
        // Without a PlayerGeneral, the network service gets a fresh TradeAccount, a no-op callback
        // and the realtime clock.
        return new TradePostNetworkService(new TradeAccount(), owner.ItemDatabase.FetchItemByID,
            _ => { }, () => Time.realtimeSinceStartupAsDouble);
    }

    private void BindAutomatic(ObjectHelper owner)
    {
        wasOnline = Mirror.NetworkClient.active;
        Bind(document, owner, CreateService(owner, wasOnline),
            wasOnline ? owner.ItemDatabase.items.Select(static item => item.ItemID).Distinct().ToList() : TradePostOfflineService.Catalog);
        automaticBinding = true;
    }

    public void Bind(UIDocument target, ObjectHelper owner, ITradePostService service, IList<int> catalog)
    {
        // Notify is unsubscribed before disposal so a replaced model cannot keep calling this
        // controller; the old service is disposed only if it implements IDisposable.
        if (Model != null) { Model.Notice -= Notify; Model.Dispose(); }
        View?.Dispose(); (Model?.Service as IDisposable)?.Dispose();
        helper = owner; Owners[owner] = this;
        document = target; settings = target.panelSettings;
        // The document root takes no pointer events itself.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        var root = document.rootVisualElement.Q("tradepost-root") ?? document.rootVisualElement;
        // Content goes under "tradepost-root" when present, otherwise under the document root, and
        // is cleared first.
        root.Clear();
        Model = new TradePostModel(service, owner.ItemDatabase.FetchItemByID, catalog)
        { Staff = PetBookView.LocalStaff(owner) };
        Model.GuestLocked = () => GuestAccount.IsSessionLocked(owner);
        Model.ExplainGuestLock = () => GuestAccount.ExplainLock(owner, null);
        // Each feature check looks up the local player when called and is false when there is
        // none.
        Model.CageOn = () => {
            var player = helper.LocalPlayerObject != null
                ? helper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
            return player != null && player.FeatureOn("minion_cage");
        };
        Model.TreatsOn = () => {
            var player = helper.LocalPlayerObject != null
                ? helper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
            return player != null && player.FeatureOn("cooking_treats");
        };
        Model.MealsOn = () => {
            var player = helper.LocalPlayerObject != null
                ? helper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
            return player != null && player.FeatureOn("cooking_meals");
        };
        Model.BoxesGone = () =>
            CraftingData.BoxesHidden(helper.LocalPlayerObject != null
                ? helper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null);
        Model.RemovedOrdersOn = () => {
            var player = helper.LocalPlayerObject != null
                ? helper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
            return player != null && player.FeatureOn("tradepost_removed_orders_v1");
        };
        View = new TradePostView(document.rootVisualElement, Model, owner, Close);
        // The view starts hidden; only Open shows it.
        View.Root.style.display = DisplayStyle.None;
        Model.Notice += Notify;
        // LastAdapter is recorded before the check, so it is set even when the whisper is refused
        // for lack of a player or connection.
        Model.OnWhisper = l => {
            var player = helper.LocalPlayerObject != null
                ? helper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
            LastAdapter = "whisper " + l.Seller + " " + l.Item.itemUniqueID;
            if (player == null || !Mirror.NetworkClient.active)
            { Model.InformLocalized(() => TradePostText.Get("ui.tradepost.text.whisper.needs.a.connected.player", "Whisper needs a connected player.")); return; }
            player.CmdRequestItemLinkForWhisper(l.Item.itemUniqueID, l.Seller);
        };
        Model.OnUpgradeVip = () => {
            // The search includes inactive children; the trade post closes before the shop opens
            // on its "vip" page.
            var shop=helper.GetComponentInChildren<ShopController>(true);
            LastAdapter="vip";
            if(shop==null||shop.View==null){Model.InformLocalized(()=>TradePostText.Get("ui.tradepost.text.the.vip.shop.is.not.available.here", "The VIP shop is not available here."));return;}
            Close(); shop.Open("vip");
        };
    }

    private void Notify(Func<string> resolve)
    {
        // An active notification handler shows the notice for 3 seconds as a warning or info and
        // the view's own notice refresh is cleared; otherwise the view shows it.
        var handler = helper != null ? helper.NotificationHandler : null;
        if (handler != null && handler.isActiveAndEnabled)
        {
            if (Model.NoticeIsError) handler.UpdateLocalizedWarningsTimed(resolve, 3f);
            else handler.UpdateLocalizedInfoTimed(resolve, 3f);
            View.RefreshNotice = null; return;
        }
        View.ShowNotice(resolve);
    }

    public void Open(TradeTab tab)
    {
        // The view must be current before the model and display are changed.
        EnsureCurrentView();
        Model.CloseFull(); Model.SetTab(tab);
        // Opening the Sell tab always resets SellMine to false.
        if (tab == TradeTab.Sell) Model.SellMine = false;
        shown = true;
        View.Root.style.display = DisplayStyle.Flex;
        // The registered flag stops a second RegisterUIWindow while already open; Close undoes it.
        if (!registered && EventSystemManager.Instance != null) { EventSystemManager.Instance.RegisterUIWindow(); registered = true; }
        MenuEscape.Register(this, EscapeLayer.Window, () => shown, HandleEscape,
            () => MenuEscape.SortingOrderOf(settings),
            () => PanelWindowSizing.GetOpenOrder(View?.Root));
        ApplyViewport();
        Model.Refresh();
    }

    /// <summary>
    /// Rebuilds the view only when the document's content element no longer matches the view's
    /// root.
    /// </summary>
    private void EnsureCurrentView()
    {
        var root = document.rootVisualElement;
        var content = root.Q("tradepost-root") ?? root;
        if (View != null && View.Root == content) return;
        View?.Dispose();
        root.pickingMode = PickingMode.Ignore;
        View = new TradePostView(root, Model, helper, Close);
        View.Root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        ApplyViewport();
    }

    public void Close()
    {
        // Calling Close while hidden does nothing, so OnDisable and OnDestroy can both call it.
        if (!shown) return;
        shown = false; Model.Dialog = TradeDialog.None;
        View.Root.style.display = DisplayStyle.None;
        if (registered && EventSystemManager.Instance != null) EventSystemManager.Instance.UnregisterUIWindow();
        registered = false;
    }

    public void ApplyViewport() =>
        SetViewport(Screen.width, Screen.height, Screen.safeArea, UiScale.Phone, Screen.dpi);
    /// <summary>
    /// Screen pixels have a bottom-left origin; the view gets top-left panel units. For 1920x1080
    /// at scale 2 with safe area (0, 40, 1920, 1000): yMax is 1040, so safe becomes (0, 20, 960,
    /// 500) in a 960x540 viewport. Dpi is passed only on phones, otherwise 0.
    /// </summary>
    public void SetViewport(int width, int height, Rect safePixels, bool phone, float dpi)
    {
        lastWidth = width; lastHeight = height; lastSafeArea = safePixels;
        UiScale.ConfigureViewport(settings, new Vector2(width, height), safePixels);
        float scale = settings.scale; lastScale = scale;
        var safe = new Rect(safePixels.x / scale, (height - safePixels.yMax) / scale,
            safePixels.width / scale, safePixels.height / scale);
        View.SetViewport(new Vector2(width / scale, height / scale), safe, !phone, scale, phone ? dpi : 0f);
    }

    private void LateUpdate()
    {
        // A network service that no longer owns the current local player also triggers a rebind.
        if (automaticBinding && (wasOnline != Mirror.NetworkClient.active
            || (Model.Service as TradePostNetworkService) is TradePostNetworkService && !(Model.Service as TradePostNetworkService).OwnsPlayer(helper.LocalPlayerObject)))
        { bool Opened = shown; var Selected = Model.Tab; BindAutomatic(helper); if (Opened) Open(Selected); }
        if (shown) { EnsureCurrentView(); Model?.Tick(); }
        (Model?.Service as TradePostNetworkService)?.Tick();
        if (!shown) return;
        // ConfigureMenu can change settings.scale, so the comparison below runs after it.
        UiScale.ConfigureMenu(settings, 0f);
        if (lastWidth != Screen.width || lastHeight != Screen.height
            || lastSafeArea != Screen.safeArea || !Mathf.Approximately(lastScale, settings.scale))
            ApplyViewport();
        if (MenuEscape.MayTakeBack && Input.GetKeyDown(KeyCode.Escape) &&
            MenuEscape.TryTakeEscape(this, EscapeLayer.Window)) HandleEscape();
    }
    private void HandleEscape()
    {
        // Escape first steps back inside the view, then dismisses an open dialog, and only then
        // closes.
        if (View != null && View.Back()) return;
        if (Model.Dialog != TradeDialog.None) Model.Dismiss(); else Close();
    }
    private void OnDisable() => Close();
    private void OnDestroy()
    {
        MenuEscape.Unregister(this); Close(); View?.Dispose();
        Model?.Dispose(); (Model?.Service as IDisposable)?.Dispose();
        HelperOwners.Release(Owners, helper, this);
        // Settings supplied through Bind by another document are not destroyed here.
        if (ownsSettings && settings != null) Destroy(settings);
    }
}
