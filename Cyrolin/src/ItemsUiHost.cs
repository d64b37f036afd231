/*
 * Builds and tears down UI Toolkit hosts for the item screens: a shared host whose single
 * UIDocument holds named full-screen roots, a dedicated inventory host and a standalone host, each
 * given its own PanelSettings that its lifetime component destroys with it. Mount adds or reuses a
 * named root, and Unmount removes it and destroys the shared host once none remain. Destroying a
 * host clears the matching static fields and runs any bound close callbacks. SetMenuVisible and
 * RaisePreviewDocuments raise a document's sortingOrder, tracked per document in menuOrders, and
 * the saved order is restored once no visible owner and no floor remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shared runtime host for the current-player inventory UI.
/// </summary>
public static class ItemsUiHost
{
    const string HostName = "ItemsUiHost";

    // Gap that keeps the inventory menu just beneath an open bug-report form.
    const float InventoryMenuGapBelowReportForm = .75f;
    public const string ItemsRoot = "Items";
    /// <summary>
    /// Maps each root name to its element under the shared document; Unmount destroys the shared
    /// host when this becomes empty.
    /// </summary>
    static readonly Dictionary<string, VisualElement> roots = new();
    /// <summary>
    /// Prefers the dedicated inventory document; without one, returns the shared document only
    /// while the "Items" root is mounted there, otherwise null.
    /// </summary>
    public static UIDocument InventoryDocument => inventoryHost == null ? (host != null && roots.ContainsKey(ItemsRoot) ? document : null) : inventoryDocument;
    internal static UIDocument SharedDocument => host == null ? null : document;
    /// <summary>
    /// Raises the shared document only while an "Items/Preview" root is mounted, plus the
    /// standalone document if one exists; the result counts panels whose order changed or was
    /// restored, so 2 when both changed.
    /// </summary>
    internal static int RaisePreviewDocuments(float floor)
    {
        int count = 0;
        if (host != null && document != null && roots.ContainsKey("Items/Preview"))
            count += RaiseFloor(document, floor);
        if (standaloneHost != null && standaloneDocument != null)
            count += RaiseFloor(standaloneDocument, floor);
        return count;
    }
    internal static void EndPreviewRaise()
    {
        // Preview withdraws its floor claim; an existing menu claim remains.
        foreach (var entry in new List<KeyValuePair<UIDocument, MenuOrder>>(menuOrders))
            if (!float.IsNegativeInfinity(entry.Value.floor))
            {
                entry.Value.floor = float.NegativeInfinity;
                ApplyOrder(entry.Key, entry.Value);
            }
    }
    static int RaiseFloor(UIDocument target, float floor)
    {
        // Inactive documents or documents without panel settings are left alone and count as zero.
        if (!target.isActiveAndEnabled || target.panelSettings == null)
            return 0;
        if (!menuOrders.TryGetValue(target, out var state))
            menuOrders.Add(target, state = new() { settings = target.panelSettings, order = target.panelSettings.sortingOrder });
        state.floor = floor;
        return ApplyOrder(target, state) ? 1 : 0;
    }
    static bool ApplyOrder(UIDocument target, MenuOrder state)
    {
        // With no visible owners and no floor, the entry is dropped and the saved order restored,
        // which counts as a change.
        if (state.owners.Count == 0 && float.IsNegativeInfinity(state.floor))
        {
            RestoreMenuOrder(target);
            return true;
        }
        if (state.settings == null)
            return false;
        // The menu order applies only while owners exist; the floor then wins if higher, so saved
        // 5, menu 8, floor 10 gives 10.
        float order = Mathf.Max(state.owners.Count > 0 ? state.menu : state.order, state.floor);
        if (state.settings.sortingOrder == order)
            return false;
        state.settings.sortingOrder = order;
        return true;
    }
    internal static bool HasWindowOtherThan(string excludedRoot)
    {
        // The inventory and standalone hosts count as open windows. Every other window is
        // represented by a distinct root and counts when visible.
        if (inventoryHost != null && inventoryHost.activeInHierarchy
            || standaloneHost != null && standaloneHost.activeInHierarchy)
            return true;
        if (host == null || !host.activeInHierarchy || document == null || document.rootVisualElement == null)
            return false;
        var children = document.rootVisualElement.hierarchy;
        for (int i = 0; i < children.childCount; i++)
        {
            var child = children[i];
            // A root faded to zero opacity stays attached but does not count as an open window.
            if (child.name != excludedRoot && child.resolvedStyle.opacity > 0)
                return true;
        }
        return false;
    }
    internal static UIDocument FindDocument(VisualElement element)
    {
        // Scans every loaded UIDocument and returns the first whose root is the element or
        // contains it, or null when none does.
        return FindDocumentIn(element, UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None));
    }
    static UIDocument FindDocumentIn(VisualElement element, UIDocument[] documents)
    {
        foreach (var document in documents)
            if (document != null && document.rootVisualElement != null
                && (document.rootVisualElement == element || document.rootVisualElement.Contains(element)))
                return document;
        return null;
    }
    internal static void SetMenuVisible(VisualElement owner, bool visible)
    {
        if (!visible)
        {
            hiddenMenuOrders.Clear();
            // Snapshot taken because ApplyOrder may remove entries from menuOrders while they are
            // walked; the list is a reused scratch buffer.
            hiddenMenuOrders.AddRange(menuOrders);
            foreach (var entry in hiddenMenuOrders)
                if (entry.Value.owners.Remove(owner))
                {
                    owner.UnregisterCallback<DetachFromPanelEvent>(MenuDetached);
                    // Once a document loses its last owner it falls back to its floor, or to its
                    // saved order when no floor is set.
                    if (entry.Value.owners.Count == 0)
                        ApplyOrder(entry.Key, entry.Value);
                }
            hiddenMenuOrders.Clear();
            return;
        }
        var documents = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
        var target = FindDocumentIn(owner, documents);
        if (target == null || target.panelSettings == null)
            return;
        if (!menuOrders.TryGetValue(target, out var state))
            menuOrders.Add(target, state = new() { settings = target.panelSettings, order = target.panelSettings.sortingOrder });
        // HashSet.Add returns false for an owner already tracked, so the detach callback is
        // registered once per owner.
        if (state.owners.Add(owner))
            owner.RegisterCallback<DetachFromPanelEvent>(MenuDetached);
        bool isMenu = owner.name == "Items/Menu";
        bool isPreview = owner.name == "Items/Card" || owner.name == "Items/Info";
        // Starting from the saved order keeps the menu at least one step above where the panel
        // began.
        float floor = state.order;
        float formCeiling = float.PositiveInfinity;
        foreach (var other in documents)
            if (other != target && other.isActiveAndEnabled && other.panelSettings != null
                && other.panelSettings.targetTexture == state.settings.targetTexture
                && other.panelSettings.targetDisplay == state.settings.targetDisplay)
            {
                // An open bug-report form stays above the inventory menu.
                if (isMenu && BugReportPanelController.OwnsForm(other))
                    formCeiling = other.panelSettings.sortingOrder - InventoryMenuGapBelowReportForm;
                // The report panel stays above preview and info cards.
                else if (isPreview && BugReportPanelController.Owns(other))
                    formCeiling = Mathf.Min(formCeiling, other.panelSettings.sortingOrder - 1f);
                else
                    floor = Mathf.Max(floor, other.panelSettings.sortingOrder);
            }
        // Example: saved order 3, another panel at 7, and a report form at 10 while showing
        // "Items/Menu": floor 7, ceiling 9.25, menu 8; with no other panel the result is min(4,
        // 9.25) = 4.
        state.menu = Mathf.Min(floor + 1f, formCeiling);
        ApplyOrder(target, state);
    }
    static void MenuDetached(DetachFromPanelEvent evt)
    {
        // Only the owner itself leaving its panel counts, which drops its claim as if hidden so a
        // detached element cannot keep the panel raised.
        if (evt.target == evt.currentTarget)
            SetMenuVisible((VisualElement)evt.currentTarget, false);
    }
    static void RestoreMenuOrder(UIDocument target)
    {
        // Unregisters every owner's detach callback, writes the saved order back if the settings
        // still exist and forgets the document; untracked documents are ignored.
        if (!menuOrders.TryGetValue(target, out var state))
            return;
        foreach (var owner in state.owners)
            owner.UnregisterCallback<DetachFromPanelEvent>(MenuDetached);
        if (state.settings != null)
            state.settings.sortingOrder = state.order;
        menuOrders.Remove(target);
    }
    public static VisualElement Mount() { return Mount(ItemsRoot); }
    public static void Unmount() { Unmount(ItemsRoot); }
    public static VisualElement MountStandalone()
    {
        // A second call reuses the live host, reattaches text styles and returns the existing
        // "ItemsStandalone" element.
        if (standaloneHost != null)
        {
            MenuTextStyles.Attach(standaloneDocument.rootVisualElement);
            return standaloneDocument.rootVisualElement.Q<VisualElement>("ItemsStandalone");
        }
        var settings = CreateSettings();
        ConfigureStandalonePanel(settings, UiScale.Phone ? PhoneDensity() : UiScale.Factor);
        standaloneHost = new GameObject("ItemsUiHostStandalone");
        standaloneDocument = standaloneHost.AddComponent<UIDocument>();
        standaloneDocument.panelSettings = settings;
        MenuTextStyles.Attach(standaloneDocument.rootVisualElement);
        // Picking is ignored on the document root and the new root so pointer input over empty
        // areas reaches what lies behind.
        standaloneDocument.rootVisualElement.pickingMode = PickingMode.Ignore;
        // StandaloneLifetime owns these settings and destroys them along with the host.
        standaloneHost.AddComponent<StandaloneLifetime>().settings = settings;
        var root = new VisualElement { name = "ItemsStandalone", pickingMode = PickingMode.Ignore };
        root.style.flexGrow = 1;
        root.EnableInClassList("items-phone-readable", UiScale.Phone);
        standaloneDocument.rootVisualElement.Add(root);
        return root;
    }
    public static void UnmountStandalone()
    {
        // The bridge is reset even when no standalone host exists.
        ItemDescriptionBridge.Reset();
        if (standaloneHost == null)
            return;
        var host = standaloneHost;
        // Fields are cleared before the deferred Destroy so a MountStandalone in the same frame
        // builds a new host, and StandaloneLifetime then skips its own reset.
        standaloneHost = null;
        standaloneDocument = null;
        UnityEngine.Object.Destroy(host);
    }
    public static void ConfigureStandalonePanel(PanelSettings settings, float density)
    {
        ConfigurePhonePanel(settings, density);
    }
    public static void BindClose(Action close)
    {
        BindClose(ItemsRoot, close);
    }
    public static VisualElement Mount(string name)
    {
        // The shared host is created lazily on the first mount of any name; mounting an existing
        // name returns the same element.
        if (host == null)
        {
            ownedSettings = CreateSettings();
            host = new GameObject(HostName);
            document = host.AddComponent<UIDocument>();
            document.panelSettings = ownedSettings;
            document.rootVisualElement.pickingMode = PickingMode.Ignore;
            host.AddComponent<Lifetime>().settings = ownedSettings;
        }
        if (roots.TryGetValue(name, out var existing))
            return existing;
        var root = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        // Absolute position with all edges at zero makes each root cover the whole document, so
        // roots stack over one another.
        root.style.position = Position.Absolute;
        root.style.left = 0;
        root.style.top = 0;
        root.style.right = 0;
        root.style.bottom = 0;
        document.rootVisualElement.Add(root);
        roots[name] = root;
        return root;
    }
    public static void BindClose(string name, Action close)
    {
        // "Items" goes to the inventory host's single callback when that host exists; otherwise a
        // callback is stored per name on the shared host, and names with no mounted root are
        // ignored.
        if (name == ItemsRoot && inventoryHost != null)
        {
            inventoryHost.GetComponent<InventoryLifetime>().close = close;
            return;
        }
        if (host != null && roots.ContainsKey(name))
            host.GetComponent<Lifetime>().closes[name] = close;
    }
    public static void Unmount(string name)
    {
        if (name == ItemsRoot && inventoryHost != null)
        {
            var host = inventoryHost;
            inventoryHost = null;
            // Restores any raised sorting order on the inventory document before its reference is
            // dropped.
            RestoreMenuOrder(inventoryDocument);
            inventoryDocument = null;
            UnityEngine.Object.Destroy(host);
            return;
        }
        if (host == null || !roots.TryGetValue(name, out var root))
            return;
        roots.Remove(name);
        root.RemoveFromHierarchy();
        // The close callback is removed without running, so callbacks run only when a host is
        // destroyed while roots are still bound.
        host.GetComponent<Lifetime>().closes.Remove(name);
        if (roots.Count > 0)
            return;
        var oldHost = host;
        // Cleared before the deferred Destroy so a Mount in the same frame creates a fresh host.
        host = null; document = null; ownedSettings = null;
        UnityEngine.Object.Destroy(oldHost);
    }
    static VisualElement MountInventory()
    {
        // Reuses the live inventory host by looking up its "Items" root.
        if (inventoryHost != null)
            return inventoryDocument.rootVisualElement.Q<VisualElement>(ItemsRoot);
        var settings = CreateSettings();
        ConfigurePhonePanel(settings, PhoneDensity());
        inventoryHost = new GameObject("ItemsUiHostInventory");
        inventoryDocument = inventoryHost.AddComponent<UIDocument>();
        inventoryDocument.panelSettings = settings;
        inventoryHost.AddComponent<InventoryLifetime>().settings = settings;
        var root = new VisualElement
        {
            name = ItemsRoot,
            pickingMode = PickingMode.Ignore
        };
        root.AddToClassList("items-phone-readable");
        root.style.flexGrow = 1;
        inventoryDocument.rootVisualElement.Add(root);
        return root;
    }
    public static float PhoneDensity()
    {
        return UiScale.PanelScale(Screen.width);
    }
    public static void ConfigurePhonePanel(PanelSettings settings, float density)
    {
        UiScale.ConfigureMenu(settings, 0f);
    }
    /// <summary>
    /// Shifts sortingOrder one step above what UiScale.CreateSettings produced, so item panels draw
    /// above a panel built from the same source.
    /// </summary>
    public static PanelSettings CreateSettings(PanelSettings source = null)
    {
        var settings = UiScale.CreateSettings(source);
        settings.name = "ItemsUiHostSettings";
        settings.sortingOrder += 1;
        return settings;
    }
    sealed class Lifetime : MonoBehaviour
    {
        public PanelSettings settings;
        public readonly Dictionary<string, Action> closes = new();
        void OnDestroy()
        {
            // Static state is cleared only if this object is still the current host, so destroying
            // an already replaced host leaves the new one intact.
            if (ItemsUiHost.host == gameObject)
            {
                ItemsUiHost.host = null;
                ItemsUiHost.document = null;
                ItemsUiHost.ownedSettings = null;
                ItemsUiHost.roots.Clear();
            }
            if (settings != null)
                Destroy(settings);
            // Callbacks are copied and the dictionary cleared first, so a callback that calls
            // Mount, Unmount or BindClose does not change it mid-loop.
            var callbacks = new List<Action>(closes.Values);
            closes.Clear();
            foreach (var callback in callbacks)
                callback?.Invoke();
        }
    }
    sealed class StandaloneLifetime : MonoBehaviour
    {
        public PanelSettings settings;
        void OnDestroy()
        {
            if (ItemsUiHost.standaloneHost == gameObject)
            {
                ItemsUiHost.standaloneHost = null;
                ItemsUiHost.standaloneDocument = null;
                ItemDescriptionBridge.Reset();
            }
            if (settings != null)
                Destroy(settings);
        }
    }
    /// <summary>
    /// order is the sortingOrder saved at the first claim, menu the order computed for visible
    /// owners, floor the preview claim (negative infinity when none), and owners the visible
    /// elements keeping the panel raised.
    /// </summary>
    sealed class MenuOrder
    {
        public PanelSettings settings;
        public float order, menu;
        public float floor = float.NegativeInfinity;
        public readonly HashSet<VisualElement> owners = new();
    }
    sealed class InventoryLifetime : MonoBehaviour
    {
        public PanelSettings settings;
        public Action close;
        void OnDestroy()
        {
            // Like Lifetime, only the current inventory host clears the fields; the close callback
            // runs in either case.
            if (ItemsUiHost.inventoryHost == gameObject)
            {
                ItemsUiHost.inventoryHost = null;
                ItemsUiHost.inventoryDocument = null;
            }
            if (settings != null)
                Destroy(settings);
            close?.Invoke();
        }
    }
    static GameObject inventoryHost, host, standaloneHost;
    static UIDocument inventoryDocument, document, standaloneDocument;
    static PanelSettings ownedSettings;
    /// <summary>
    /// An entry exists only while a document has owners or a floor and is removed when its order is
    /// restored.
    /// </summary>
    static readonly Dictionary<UIDocument, MenuOrder> menuOrders = new();
    static readonly List<KeyValuePair<UIDocument, MenuOrder>> hiddenMenuOrders = new();
}
