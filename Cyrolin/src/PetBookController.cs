/*
 * Shows a UI Toolkit Pet Book window. TryOpen reuses the helper's existing controller or creates a
 * document for one, and Bind connects it to the helper, the store and the server notice handler.
 * While the book is shown, LateUpdate refreshes the pet roster every frame, rebuilds the view when
 * the document's "petsShop" element has been replaced, and reapplies viewport settings when the
 * screen, safe area, panel scale or phone DPI changes. Picking a pet sends a summon or check-in
 * command and records one pending request. That request ends when the synced alive-pets list flips
 * for that uid, when a settling server notice arrives, when the book closes, or when the reply
 * times out.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

// The graphical Pet Book. Opening resolves the document's "petsShop" element
// lazily; layout and roster refresh each frame while shown.
public sealed class PetBookController : MonoBehaviour
{
    /// <summary>
    /// UpdatePets passes whether this flag is on in the player's PlayerGeneral to the view's roster
    /// update.
    /// </summary>
    internal const string PetCopiesFlag = "pet_copies_v1";

    /// <summary>
    /// ShowNotice indexes this table directly, so it must only be given keys listed here. Each
    /// value is the fallback text handed to PetsShopView.Text.
    /// </summary>
    static readonly Dictionary<string, string> PetNotices = new Dictionary<string, string>
    {
        { "ui.pets.summon.ok", "Pet summoned." },
        { "ui.pets.dismiss.ok", "Pet dismissed." },
        { "ui.pets.summon.instance", "You cannot summon this pet in a dungeon." },
        { "ui.pets.summon.dead", "You cannot summon a pet while you are dead." },
        { "ui.pets.summon.failed", "This pet could not be summoned. Try again." },
        { "ui.pets.summon.stale", "This pet is no longer in your Pet Book. Reopen the book." },
        { "ui.difficulty.status.waiting", "Waiting for server..." },
        { "ui.pets.summon.timeout", "No answer from the server. Try again." }
    };

    // A summon is confirmed only by the pet appearing on the sync list, a
    // dismiss only by it leaving. A request left unanswered this many seconds
    // settles as unconfirmed.
    const float ReplyTimeout = 10f;

    /// <summary>
    /// Holds the last controller to run Bind, and is read by IsBuilt. OnDestroy clears it only if
    /// it still points at the controller being destroyed.
    /// </summary>
    static PetBookController keptInstance;
    ObjectHelper owner;
    IAP_store store;
    UIDocument document;
    /// <summary>
    /// Set only when TryOpen created the document. Only then does ApplyViewport configure it and
    /// OnDestroy destroy it.
    /// </summary>
    PanelSettings ownedSettings;
    PetBookView view;
    bool shown;
    /// <summary>
    /// Screen snapshot taken by ApplyViewport and compared against by ViewportChanged.
    /// </summary>
    int lastWidth, lastHeight;
    float lastScale;
    float lastDpi;
    Rect lastSafe;
    UIWarningsHandlers notices;
    /// <summary>
    /// The view that ApplyViewport last sized. Open compares it with the current view to catch a
    /// rebuild.
    /// </summary>
    PetBookView viewportView;

    // At most one request at a time, and never across a reopen.
    int pendingUid;
    /// <summary>
    /// Whether the pet was alive when the request was sent. True means the request was a dismiss.
    /// </summary>
    bool pendingActive;
    /// <summary>
    /// Uses unscaled time, so the timeout keeps counting while timeScale is zero.
    /// </summary>
    float pendingAt;

    public bool IsShown { get { return shown; } }
    public PetBookView View { get { return view; } }

    // True only while the one kept Pet Book is constructed and hidden.
    public static bool IsBuilt
    {
        get
        {
            // A non-null panel means the view's root is still attached to a live panel.
            return keptInstance != null && keptInstance.view != null && !keptInstance.shown &&
                keptInstance.document != null && keptInstance.view.Root != null &&
                keptInstance.view.Root.panel != null;
        }
    }

    // TryOpen is the Pets button's surface: when there is no store, a retired
    // layout, or missing databases, it does nothing.
    public static bool TryOpen(ObjectHelper helper)
    {
        IAP_store source = helper != null ? helper.IAP_store_class : null;
        // Any missing dependency makes the call return false without creating anything.
        if (source == null || PetsShopController.IsRetired(helper) ||
            source.PetsShopLayout == null || helper.ItemDatabase == null ||
            helper.list_of_resourcesDB == null)
        {
            return false;
        }
        PetBookController controller =
            helper.GetComponentInChildren<PetBookController>(true);
        if (controller == null)
        {
            UIDocument document = PetsShopController.CreateDocument(helper, source, "PetBookV3");
            if (document == null) { return false; }
            controller = document.gameObject.AddComponent<PetBookController>();
            controller.ownedSettings = document.panelSettings;
            controller.Bind(helper, source, document);
        }
        controller.Open();
        return true;
    }

    public void Bind(ObjectHelper helper, IAP_store source, UIDocument target)
    {
        owner = helper;
        store = source;
        document = target;
        EnsureCurrentView();
        keptInstance = this;
        // Unsubscribing before subscribing means a repeated Bind leaves exactly one handler
        // attached.
        if (notices != null)
        {
            notices.ServerNoticeReceived -= OnServerNotice;
        }
        notices = helper.NotificationHandler;
        if (notices != null)
        {
            notices.ServerNoticeReceived += OnServerNotice;
        }
    }

    void OnServerNotice(string key, Func<string> resolve)
    {
        // Notices that do not settle a summon are left for other listeners.
        if (view == null || !SettlesSummon(key)) { return; }
        // Keys with fixed Pet Book wording keep it; the rest pass through
        // verbatim.
        if (PetNotices.ContainsKey(key)) { ShowNotice(key); }
        else { view.ShowNotice(resolve); }
        // Ending the request here stops UpdatePets from also showing a success notice and stops
        // LateUpdate from timing it out.
        pendingUid = 0;
    }

    public static bool SettlesSummon(string key)
    {
        return PetNotices.ContainsKey(key) || key == "server.max.pets" ||
            key == "ui.returninghero.minions";
    }

    void ShowNotice(string key)
    {
        view.ShowNotice(() => PetsShopView.Text(key, PetNotices[key]));
    }

    bool EnsureCurrentView()
    {
        VisualElement root = document != null ? document.rootVisualElement : null;
        VisualElement shopRoot = root != null ? root.Q("petsShop") : null;
        if (shopRoot == null) { return false; }
        // The same root means the existing view is still valid.
        if (view != null && view.Root == shopRoot) { return true; }
        // Carries the selection over to the rebuilt view.
        int selectedUid = view != null ? view.SelectedUid : 0;
        if (view != null) { view.Dispose(); }
        // Ignore only stops the root itself from being a pick target; its children still receive
        // pointer input.
        root.pickingMode = PickingMode.Ignore;
        view = new PetBookView(root, owner, UsePet, Route);
        SetWindowShown(shown);
        // The roster is loaded before SelectPet restores the old selection, then loaded again
        // after it.
        UpdatePets();
        view.SelectPet(selectedUid);
        UpdatePets();
        ApplyViewport();
        return true;
    }

    public void Open()
    {
        if (PetsShopController.IsRetired(owner) || !EnsureCurrentView()) { return; }
        // Registering only on the hidden-to-shown change keeps each register paired with the
        // single unregister in Close.
        if (!shown && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.RegisterUIWindow();
        }
        shown = true;
        SetWindowShown(true);
        Refresh();
        view.ShowDefaultFooter(view.OwnsNoPet);
        // Reapplies if the view was rebuilt, or the screen changed while the book was hidden.
        if (viewportView != view || ViewportChanged()) { ApplyViewport(); }
    }

    void SetWindowShown(bool on)
    {
        VisualElement root = document != null ? document.rootVisualElement : null;
        if (root != null)
        {
            if (on) { KeptWindow.Show(root); }
            else { KeptWindow.Hide(root); }
        }
        // Pauses the view's presentation whenever the window is hidden.
        if (view != null) { view.Presentation.Paused = !on; }
    }

    bool ViewportChanged()
    {
        return lastWidth != Screen.width || lastHeight != Screen.height ||
            lastSafe != Screen.safeArea || lastScale != document.panelSettings.scale ||
            lastDpi != (UiScale.Phone ? Screen.dpi : 0f);
    }

    public void Close()
    {
        // Returning early when already hidden makes repeat calls harmless, so OnDisable and
        // OnDestroy can both call this.
        if (!shown) { return; }
        shown = false;
        pendingUid = 0;
        SetWindowShown(false);
        if (EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.UnregisterUIWindow();
        }
    }

    public void Refresh()
    {
        if (!shown) { return; }
        // An active Minions mode forces the book closed.
        if (owner.MinionsEnabled) { Close(); return; }
        if (EnsureCurrentView()) { UpdatePets(); }
    }

    void UpdatePets()
    {
        GameObject player = owner.LocalPlayerObject;
        PlayerGeneral general = player != null ? player.GetComponent<PlayerGeneral>() : null;
        SyncList<int> active = general != null ? general.pets_alive_UID : null;
        view.SetOwnedPets(
            player != null ? player.GetComponent<PlayerInventory>()?.Inventory?.PetBookList : null,
            active,
            general != null && general.FeatureOn(PetCopiesFlag));
        // Confirmation is the roster itself.
        if (pendingUid != 0 && active != null && active.Contains(pendingUid) != pendingActive)
        {
            ShowNotice(pendingActive ? "ui.pets.dismiss.ok" : "ui.pets.summon.ok");
            pendingUid = 0;
        }
    }

    void UsePet(int uid)
    {
        if (!shown || owner.LocalPlayerObject == null) { return; }
        GameObject player = owner.LocalPlayerObject;
        List<InventoryItem> book =
            player.GetComponent<PlayerInventory>()?.Inventory?.PetBookList;
        PlayerGeneral general = player.GetComponent<PlayerGeneral>();
        // Pets in a Minions run are exclusive.
        if (general == null || general.FeatureOn("minions_v1") || book == null ||
            !book.Exists(p => p.itemUniqueID == uid))
        {
            return;
        }
        // A second pick is dropped while a request is still waiting.
        if (pendingUid != 0) { return; }
        pendingUid = uid;
        pendingActive = general.pets_alive_UID.Contains(uid);
        pendingAt = Time.unscaledTime;
        ShowNotice("ui.difficulty.status.waiting");
        // A pet that is already alive is checked in; otherwise it is summoned.
        if (pendingActive) { general.CmdCheckInPet(uid); }
        else { general.CmdSummonPet(uid); }
    }

    public void Route(string action)
    {
        if (!shown) { return; }
        if (action == "close") { Close(); return; }
        if (action == "shop" && !PetsShopController.IsRetired(owner))
        {
            // Passes the selected locked pet to the shop; if that shop cannot open, the store's
            // own pets shop is used instead.
            int lockedUid = view.SelectedLockedId;
            if (!PetsShopController.TryOpen(owner, store, 0, lockedUid))
            {
                store.OpenPetsShop();
            }
            PetsShopController shop =
                owner.GetComponentInChildren<PetsShopController>(true);
            // The book closes only if a shop actually became visible; otherwise it stays open and
            // shows a notice.
            if (shop != null && shop.IsShown) { Close(); return; }
            view.ShowNotice(() =>
                PetsShopView.Text("ui.pets.book.shop.unavailable", "The pet shop is not open yet. Try again."));
        }
    }

    void ApplyViewport()
    {
        lastWidth = Screen.width;
        lastHeight = Screen.height;
        lastSafe = Screen.safeArea;
        if (ownedSettings != null)
        {
            // A shared PanelSettings that this controller does not own is left unchanged.
            PetsShopController.ConfigurePanel(ownedSettings, lastWidth, lastHeight);
        }
        lastScale = document.panelSettings.scale;
        lastDpi = UiScale.Phone ? Screen.dpi : 0f;
        viewportView = view;
        view.SetViewport(lastWidth, lastHeight, lastScale, lastSafe, lastDpi);
    }

    void LateUpdate()
    {
        if (!shown) { return; }
        // In this book, Escape means close.
        if (Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        { Close(); return; }
        Refresh();
        // A summon that never echoes settles as unconfirmed.
        if (pendingUid != 0 && Time.unscaledTime - pendingAt > ReplyTimeout)
        {
            pendingUid = 0;
            ShowNotice("ui.pets.summon.timeout");
        }
        if (ViewportChanged()) { ApplyViewport(); }
    }

    void OnDisable() { Close(); }

    void OnDestroy()
    {
        if (keptInstance == this) { keptInstance = null; }
        Close();
        if (notices != null)
        {
            notices.ServerNoticeReceived -= OnServerNotice;
        }
        view?.Dispose();
        // Destroys the PanelSettings only when this controller created it.
        if (ownedSettings != null) { Destroy(ownedSettings); }
    }
}
