/*
 * Keeps a cached index of the UI Toolkit documents on the bug-report entry's render target and
 * uses it to decide when and around what the entry and its quick-navigation rail are laid out.
 * Each document gets a record holding its root and a pre-order list of candidates tagged as
 * windows, actions, exclusions or protected overlays. RefreshPlacementIndex rebuilds records
 * lazily, StalePlacement marks records that went stale and bumps a shared version, and the queries
 * FindIndexedWindow, IndexedMenuBlocked and CollectActionBounds read the candidate lists.
 * RefreshEntryPlacement combines input changes, that version, geometry callbacks, a periodic
 * backstop scan and a hashed snapshot before calling LayoutEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using TMPro;
using Assets.SimpleLocalization;
using Newtonsoft.Json.Linq;
using Button = UnityEngine.UIElements.Button;

public sealed partial class BugReportPanelController : MonoBehaviour
{
    /// <summary>
    /// Cost levels for a refresh: Cached skips any target record that is clean and has the same
    /// root, Check also re-verifies such a record's candidates and shape hash, and Full reindexes
    /// every target record and re-searches the documents.
    /// </summary>
    private enum PlacementRefresh
    {
        Cached,
        Check,
        Full
    }

    /// <summary>
    /// Returns true when at least one record was reindexed, which RefreshEntryPlacement treats as a
    /// reason to lay out again. The document list is searched again only on Full, on a pending
    /// dirty flag, or when some panel's top-level child count moved.
    /// </summary>
    static bool RefreshPlacementIndex(PlacementRefresh refresh, PanelSettings output)
    {
        bool full = refresh == PlacementRefresh.Full;
        if (full || s_documentsDirty || PlacementPanelsChanged())
            FindPlacementDocuments();

        bool changed = false;
        foreach (PlacementDocument record in s_placementDocuments)
        {
            if (!PlacementTarget(record.Document, output))
            {
                // A non-target keeps its old candidates but is flagged, so it is reindexed as soon
                // as it becomes a target again, even if its root did not change.
                record.Dirty = true;
                continue;
            }

            VisualElement root = record.Document.rootVisualElement;
            // Cached pass: a clean record whose root is still the same object is trusted as is.
            if (!full && !record.Dirty && ReferenceEquals(root, record.Root) &&
                refresh == PlacementRefresh.Cached)
                continue;

            // A Check pass re-verifies attachment and shape of an unchanged record.
            if (!full && !record.Dirty && ReferenceEquals(root, record.Root) &&
                (!CandidatesAttached(record) ||
                    PlacementShape(record.Root, record.Candidates) != record.Shape))
                record.Dirty = true;
            // A record still clean after the Check tests, and on a non-Full pass, needs no walk.
            if (!full && !record.Dirty && ReferenceEquals(root, record.Root))
                continue;

            IndexPlacementTree(record, root);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// False when the root has left its panel or any candidate is neither the root nor inside it,
    /// which means the stored candidate list no longer describes the live tree.
    /// </summary>
    static bool CandidatesAttached(PlacementDocument record)
    {
        if (record.Root == null || record.Root.panel == null)
            return false;
        foreach (PlacementCandidate candidate in record.Candidates)
            if (candidate.Element != record.Root && !record.Root.Contains(candidate.Element))
                return false;
        return true;
    }

    /// <summary>
    /// A record is usable only while its stored root is attached and is still the document's
    /// current root; otherwise it is marked stale and callers skip it until the next refresh
    /// reindexes it.
    /// </summary>
    static bool RecordCurrent(PlacementDocument record)
    {
        if (record.Root != null && record.Root.panel != null &&
            ReferenceEquals(record.Root, record.Document.rootVisualElement))
            return true;
        StalePlacement(record);
        return false;
    }

    /// <summary>
    /// Expects a non-null Root; each caller passes RecordCurrent first.
    /// </summary>
    static bool InDocument(PlacementDocument record, VisualElement element)
    {
        // A candidate that left its document marks the record stale.
        if (ReferenceEquals(element, record.Root) || record.Root.Contains(element))
            return true;
        StalePlacement(record);
        return false;
    }

    /// <summary>
    /// The version rises only on the clean-to-dirty transition, so many stale hits before the next
    /// reindex count once; wrapping is harmless because readers compare it only for equality.
    /// </summary>
    static void StalePlacement(PlacementDocument record)
    {
        if (record.Dirty)
            return;
        record.Dirty = true;
        unchecked { s_placementVersion++; }
    }

    // Fingerprints the child identities two levels below the root and one
    // level below each window or protected candidate.
    static int PlacementShape(VisualElement root,
        List<PlacementCandidate> candidates)
    {
        var hash = new HashCode();
        // Depth 2 covers the root's children and grandchildren.
        AddShape(ref hash, root, 2);
        foreach (PlacementCandidate candidate in candidates)
            if ((candidate.Role &
                (PlacementRole.Window | PlacementRole.Protected)) != 0)
                AddShape(ref hash, candidate.Element, 1);
        return hash.ToHashCode();
    }

    static void AddShape(ref HashCode hash, VisualElement element, int depth)
    {
        VisualElement.Hierarchy hierarchy = element.hierarchy;
        // Adding the count before the children separates trees such as one child versus that child
        // plus another.
        hash.Add(hierarchy.childCount);
        for (int i = 0; i < hierarchy.childCount; i++)
        {
            // The identity hash makes a replaced child instance change the shape even when the new
            // tree looks the same, and the loop order makes reordering change it too.
            hash.Add(System.Runtime.CompilerServices.RuntimeHelpers
                .GetHashCode(hierarchy[i]));
            if (depth > 1) AddShape(ref hash, hierarchy[i], depth - 1);
        }
    }

    static bool PlacementPanelsChanged()
    {
        // One integer compare per cached document.
        foreach (PlacementDocument record in s_placementDocuments)
            if (record.Document != null &&
                PanelChildren(record.Document) != record.PanelChildren)
                return true;
        return false;
    }

    /// <summary>
    /// Returns -1 when the document has no root or the root is not on a panel, so attaching or
    /// detaching also differs from a cached count.
    /// </summary>
    static int PanelChildren(UIDocument document)
    {
        IPanel panel = document.rootVisualElement?.panel;
        return panel == null ? -1 : panel.visualTree.hierarchy.childCount;
    }

    static void FindPlacementDocuments()
    {
        s_documentSearches++;
        // The flag stays set until a search runs after frame s_documentsDirtyFrame, so every
        // refresh up to that frame searches again.
        s_documentsDirty = Time.frameCount <= s_documentsDirtyFrame;
        UIDocument[] documents = FindObjectsByType<UIDocument>(
            FindObjectsSortMode.None);
        // Retain an existing same-document record and only append records
        // for newly discovered documents.
        List<PlacementDocument> retained = s_placementSpare;
        retained.Clear();
        foreach (UIDocument document in documents)
        {
            PlacementDocument record = null;
            // A linear lookup per document, so the search costs documents times records.
            foreach (PlacementDocument old in s_placementDocuments)
                if (old.Document == document) { record = old; break; }
            if (record == null) record = new PlacementDocument { Document = document };
            record.PanelChildren = PanelChildren(document);
            retained.Add(record);
        }
        s_placementSpare = s_placementDocuments;
        s_placementSpare.Clear();
        s_placementDocuments = retained;
    }

    static void IndexPlacementTree(PlacementDocument record, VisualElement root)
    {
        // Indexing clears the dirty flag first; a null root leaves an empty candidate list and the
        // previous Shape untouched.
        record.Root = root;
        record.Dirty = false;
        record.Candidates.Clear();
        if (root == null) return;
        s_treeWalks++;
        // Order and End are per-document pre-order indices, so the counter restarts at zero for
        // each tree.
        s_walkOrder = 0;
        IndexPlacementElement(record.Candidates, root,
            ExcludesQuickNavigation(root));
        record.Shape = PlacementShape(root, record.Candidates);
    }

    static void IndexPlacementElement(List<PlacementCandidate> candidates,
        VisualElement element, bool excludedRoot)
    {
        // Taken before the children are walked, so a parent's order is lower than any
        // descendant's.
        int order = s_walkOrder++;
        PlacementRole role = PlacementRole.None;
        bool window = element.ClassListContains("ll-window-panel");
        if (window) role |= PlacementRole.Window;
        if (excludedRoot || ExcludedName(element.name)) role |= PlacementRole.Exclusion;
        if (ProtectsHudMenu(element)) role |= PlacementRole.Protected;
        // Display checks happen later; hidden actions are indexed as well.
        if (window || element is Button || element.focusable || element.name == "hud-main-menu")
            role |= PlacementRole.Action;

        int candidate = -1;
        // Only elements with a role become candidates; End records the
        // walk order after their subtree.
        if (role != PlacementRole.None)
        {
            candidate = candidates.Count;
            candidates.Add(new PlacementCandidate { Element = element, Role = role, Order = order });
        }
        VisualElement.Hierarchy hierarchy = element.hierarchy;
        for (int i = 0; i < hierarchy.childCount; i++)
            IndexPlacementElement(candidates, hierarchy[i], false);
        if (candidate < 0)
            return;
        PlacementCandidate stored = candidates[candidate];
        // End is the next free walk index, so descendants have Order in [order + 1, End). Example:
        // a candidate at order 4 with three descendant elements gets End 8, and since candidates
        // are stored in walk order its descendant candidates follow it contiguously.
        stored.End = s_walkOrder;
        candidates[candidate] = stored;
    }

    /// <summary>
    /// An exact, case-sensitive match against a fixed set of element names; a null name matches
    /// none.
    /// </summary>
    static bool ExcludedName(string name)
    {
        return name == "game-menu" || name == "game-menu-sheet" ||
            name == "npcVendor" || name == "front-door" ||
            name == "server-switch" || name == "hud-main-menu" ||
            name == "hud-pets";
    }
    /// <summary>
    /// A null output accepts every active document with panel settings; otherwise the document must
    /// draw to the same target texture and display. Documents owned by this controller or by
    /// UiDepthClear are never targets.
    /// </summary>
    static bool PlacementTarget(UIDocument document, PanelSettings output)
    {
        return document != null && !Owns(document) && !UiDepthClear.Owns(document) && document.isActiveAndEnabled &&
            document.panelSettings != null &&
            (output == null || (document.panelSettings.targetTexture == output.targetTexture &&
                document.panelSettings.targetDisplay == output.targetDisplay));
    }

    static bool ExclusionShown(VisualElement element)
    {
        // A hidden ancestor hides the exclusion; otherwise any shown
        // descendant counts as shown.
        if (Visible(element)) return true;
        // The walk starts at the element itself, so its own hidden style also counts.
        for (VisualElement node = element; node != null; node = node.parent)
            if (StyleHidden(node)) return false;
        return DescendantShown(element);
    }

    /// <summary>
    /// Style-hidden children are skipped with their whole subtree; the first descendant with
    /// positive width and height counts as shown, otherwise the search continues deeper.
    /// </summary>
    static bool DescendantShown(VisualElement element)
    {
        VisualElement.Hierarchy hierarchy = element.hierarchy;
        for (int i = 0; i < hierarchy.childCount; i++)
        {
            VisualElement child = hierarchy[i];
            if (StyleHidden(child)) continue;
            if (child.worldBound.width > 0f && child.worldBound.height > 0f)
                return true;
            if (DescendantShown(child)) return true;
        }
        return false;
    }

    /// <summary>
    /// Looks at this node's resolved style only; ancestors are handled by the callers.
    /// </summary>
    static bool StyleHidden(VisualElement node)
    {
        return node.resolvedStyle.display == DisplayStyle.None ||
            node.resolvedStyle.visibility == Visibility.Hidden ||
            node.resolvedStyle.opacity <= 0f;
    }

    // Orders the target documents by descending sortingOrder so the
    // topmost panel is evaluated first.
    static List<PlacementDocument> SortedPlacementDocuments(PanelSettings output)
    {
        // The returned list is shared static storage and is overwritten by the next call.
        s_placementSorted.Clear();
        foreach (PlacementDocument record in s_placementDocuments)
        {
            if (!PlacementTarget(record.Document, output)) continue;
            float order = record.Document.panelSettings.sortingOrder;
            int insert = s_placementSorted.Count;
            // Moving only past strictly lower orders keeps equal orders in discovery order.
            // Example: orders 0, 5, 5 found in that sequence end as [5 first, 5 second, 0].
            while (insert > 0 && s_placementSorted[insert - 1].Document.panelSettings.sortingOrder < order)
                insert--;
            s_placementSorted.Insert(insert, record);
        }
        return s_placementSorted;
    }

    /// <summary>
    /// Walks documents from the top and returns the first visible window that has a visible
    /// inventory-close button among its descendants. A shown exclusion reached before such a window
    /// ends the whole search with false.
    /// </summary>
    static bool FindIndexedWindow(PanelSettings output, out VisualElement window, out Button close)
    {
        window = null;
        close = null;
        foreach (PlacementDocument record in SortedPlacementDocuments(output))
        {
            if (!RecordCurrent(record)) continue;
            List<PlacementCandidate> candidates = record.Candidates;
            for (int i = 0; i < candidates.Count; i++)
            {
                PlacementCandidate candidate = candidates[i];
                // Pure Action candidates are skipped; a window's close button
                // is searched among its descendants below.
                if (candidate.Role == PlacementRole.Action || !InDocument(record, candidate.Element)) continue;
                if ((candidate.Role & PlacementRole.Exclusion) != 0 && ExclusionShown(candidate.Element))
                    return false;
                // The class and visibility are checked again because they may have changed since
                // indexing.
                if ((candidate.Role & PlacementRole.Window) == 0 ||
                    !candidate.Element.ClassListContains("ll-window-panel") ||
                    !Visible(candidate.Element)) continue;
                // The Order < End bound limits the scan to this window's descendants, relying on
                // pre-order storage.
                for (int j = i + 1; j < candidates.Count && candidates[j].Order < candidate.End; j++)
                {
                    Button child = candidates[j].Element as Button;
                    if (child != null && child.ClassListContains("inventory-close") &&
                        Visible(child) && InDocument(record, child))
                    {
                        close = child;
                        break;
                    }
                }
                // A window without a usable close button is passed over and the search goes on.
                if (close == null) continue;
                window = candidate.Element;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when any target document shows an exclusion or a visible protected overlay; order does
    /// not matter, so the unsorted list is used.
    /// </summary>
    static bool IndexedMenuBlocked(PanelSettings output)
    {
        foreach (PlacementDocument record in s_placementDocuments)
        {
            if (!PlacementTarget(record.Document, output) || !RecordCurrent(record)) continue;
            foreach (PlacementCandidate candidate in record.Candidates)
            {
                if ((candidate.Role &
                        (PlacementRole.Exclusion | PlacementRole.Protected)) == 0 ||
                    !InDocument(record, candidate.Element)) continue;
                if ((candidate.Role & PlacementRole.Exclusion) != 0 &&
                    ExclusionShown(candidate.Element)) return true;
                if ((candidate.Role & PlacementRole.Protected) != 0 &&
                    ProtectsHudMenu(candidate.Element) && Visible(candidate.Element)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fills bounds with pixel-space rectangles, top-left origin, for UI Toolkit actions and legacy
    /// Canvas selectables. With closeOnly only close-style controls are kept.
    /// </summary>
    static void CollectActionBounds(Vector2 pixels, bool closeOnly, List<Rect> bounds)
    {
        bounds.Clear();
        PanelSettings output = Instance != null ? Instance._entrySettings : null;
        // Indexed, active, attached UI Toolkit documents on the same target.
        foreach (PlacementDocument record in s_placementDocuments)
        {
            UIDocument document = record.Document;
            VisualElement root = document != null ? document.rootVisualElement : null;
            // These filters repeat most of PlacementTarget inline and also drop roots of zero
            // width.
            if (document == null || Owns(document) || !document.isActiveAndEnabled ||
                root == null || root.panel == null || root.worldBound.width <= 0f) continue;
            if (!RecordCurrent(record)) continue;
            if (output != null && (document.panelSettings == null ||
                document.panelSettings.targetTexture != output.targetTexture ||
                    document.panelSettings.targetDisplay != output.targetDisplay))
                continue;
            // worldBound is in panel points; this factor turns it into pixels.
            float pixelScale = root.panel.scaledPixelsPerPoint;
            foreach (PlacementCandidate candidate in record.Candidates)
            {
                if ((candidate.Role & PlacementRole.Action) == 0)
                    continue;
                VisualElement element = candidate.Element;
                if (!InDocument(record, element))
                    continue;
                // The action test is repeated against the element's current state, for example
                // focusable may have been turned off since indexing.
                if (!(element is Button || element.focusable ||
                    element.name == "hud-main-menu" ||
                    element.ClassListContains("ll-window-panel"))) continue;
                if (!Visible(element)) continue;
                // A close control is a Button with the inventory-close class or with "close"
                // anywhere in its name, ignoring case.
                if (closeOnly && !(element is Button &&
                    (element.ClassListContains("inventory-close") ||
                    (element.name != null && element.name.IndexOf("close",
                        StringComparison.OrdinalIgnoreCase) >= 0))))
                    continue;
                // Reserve only the region left after overflow clipping; a fully
                // clipped control contributes nothing.
                Rect reserved = element.worldBound;
                // Every ancestor is checked, so nested clipping containers narrow the rectangle
                // step by step; the inline style value is what is read here.
                for (VisualElement parent = element.parent; parent != null; parent = parent.parent)
                {
                    if (parent.style.overflow.value == Overflow.Hidden)
                        reserved = Intersection(reserved, parent.worldBound);
                }
                if (reserved.width <= 0f || reserved.height <= 0f)
                    continue;
                // Example: a bound of (10, 20, 100, 40) on a panel with factor 2 becomes (20, 40,
                // 200, 80).
                bounds.Add(new Rect(reserved.position * pixelScale, reserved.size * pixelScale));
            }
        }

        // Legacy Canvas Selectables, measured in screen space with a top-left origin.
        int allSelectables = Selectable.allSelectableCount;
        if (allSelectables > s_selectables.Length)
            s_selectables = new Selectable[Mathf.NextPowerOfTwo(allSelectables)];
        allSelectables = Selectable.AllSelectablesNoAlloc(s_selectables);
        for (int i = 0; i < allSelectables; i++)
        {
            Selectable selectable = s_selectables[i];
            // Each slot is cleared after reading so the static buffer holds no references between
            // calls.
            s_selectables[i] = null;
            if (selectable == null ||
                (closeOnly && selectable.name.IndexOf("close",
                    StringComparison.OrdinalIgnoreCase) < 0))
                continue;
            Canvas root = selectable.GetComponentInParent<Canvas>();
            if (root == null || !root.isActiveAndEnabled ||
                !selectable.isActiveAndEnabled || CanvasGroupHides(selectable))
                continue;
            var target = (RectTransform)selectable.transform;
            target.GetWorldCorners(s_corners);
            // Screen Space Overlay canvases map with a null camera; other modes use the canvas
            // camera.
            Camera camera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
            Vector2 lower = RectTransformUtility.WorldToScreenPoint(camera, s_corners[0]);
            Vector2 upper = RectTransformUtility.WorldToScreenPoint(camera, s_corners[2]);
            // Screen points have a bottom-left origin, so y is flipped against the pixel height.
            // Example: height 1080 with corners at y 100 and 200 gives a rectangle from y 880 to
            // 980.
            bounds.Add(Rect.MinMaxRect(lower.x, pixels.y - upper.y,
                upper.x, pixels.y - lower.y));
        }
    }

    /// <summary>
    /// Any enabled CanvasGroup on the target or its parents with zero alpha or raycast blocking
    /// turned off counts as hiding it; the shared list is emptied afterwards.
    /// </summary>
    static bool CanvasGroupHides(Component target)
    {
        target.GetComponentsInParent(false, s_canvasGroups);
        bool hidden = false;
        for (int i = 0; i < s_canvasGroups.Count; i++)
            hidden |= s_canvasGroups[i].alpha <= 0f || !s_canvasGroups[i].blocksRaycasts;
        s_canvasGroups.Clear();
        return hidden;
    }

    /// <summary>
    /// Forces a Full refresh before collecting and returns a new list on each call.
    /// </summary>
    static List<Rect> ActionBounds(Vector2 pixels, bool closeOnly = false)
    {
        RefreshPlacementIndex(PlacementRefresh.Full,
            Instance != null ? Instance._entrySettings : null);
        var bounds = new List<Rect>();
        CollectActionBounds(pixels, closeOnly, bounds);
        return bounds;
    }

    void RefreshEntryPlacement(Vector2 pixels, Rect safe)
    {
        if (_entry == null) return;
        // Tuple equality compares by value, so any changed size, safe area or scale factor counts
        // as a change.
        var inputs = (pixels, safe, UiScale.Factor, UiScale.Phone);
        PlayerGeneral player = CurrentPlayer();
        var state = (_shown, _opening, player != null, _switchingWindow);
        double now = Time.realtimeSinceStartupAsDouble;
        bool backstopDue = now >= _nextBackstopScan;
        // Forcing a re-read is allowed only on a due backstop that has not already run this frame.
        string selection = QuickSelectionSignature(player, backstopDue && _entryPlacementFrame != Time.frameCount);
        // While opening, a changed selection is neither stored nor reported; otherwise the quick
        // page goes back to the first page.
        bool selectionChanged = !_opening && _quickPreferenceState != selection;
        if (selectionChanged) { _quickPreferenceState = selection; _quickPage = 0; }
        bool inputsChanged = inputs != _entryPlacementInputs || state != _entryPlacementState ||
            selectionChanged;
        // Skip a repeated pass in the same frame when nothing changed.
        if (!inputsChanged && _entryPlacementFrame == Time.frameCount) return;
        _entryPlacementFrame = Time.frameCount;
        // Polls the observed window's bounds in addition to the geometry callback.
        if (_observedSource != null && _observedSource.worldBound != _observedSourceBounds)
            _entryGeometryDirty = true;
        bool membershipChanged = _placementVersionSeen != s_placementVersion ||
            s_documentsDirty;
        // Nothing changed, nothing is flagged dirty, the shared version is unchanged and no
        // backstop is due, so all work is skipped.
        if (!inputsChanged && !_entryPlacementDirty && !_entryGeometryDirty &&
            !membershipChanged && !backstopDue) return;
        _entryPlacementInputs = inputs;
        _entryPlacementState = state;
        if (backstopDue)
        {
            // The backstop runs at most every 0.25 s of real time and upgrades the refresh from
            // Cached to Check.
            _nextBackstopScan = now + 0.25;
            s_backstopScans++;
        }

        bool full = _entryPlacementDirty;
        bool tree = RefreshPlacementIndex(full ? PlacementRefresh.Full :
            backstopDue ? PlacementRefresh.Check : PlacementRefresh.Cached,
            _entrySettings);
        _entryPlacementDirty = _entryGeometryDirty = false;
        // Recording the version after the refresh means stale marks raised during it cause one
        // more pass next time.
        _placementVersionSeen = s_placementVersion;
        int snapshot = PlacementSnapshot(pixels);
        bool snapshotChanged = snapshot != _placementSnapshot;
        _placementSnapshot = snapshot;
        // Layout runs only when inputs, a Full request, a reindex or the snapshot hash changed;
        // geometry is still observed so callbacks follow the current window.
        if (!inputsChanged && !full && !tree && !snapshotChanged)
        {
            ObservePlacementGeometry();
            return;
        }

        s_placementPasses++;
        LayoutEntry(pixels, safe);
        ObservePlacementGeometry();
    }

    /// <summary>
    /// Hashes every external fact the layout depends on, so an unchanged value lets
    /// RefreshEntryPlacement skip LayoutEntry.
    /// </summary>
    int PlacementSnapshot(Vector2 pixels)
    {
        var hash = new HashCode();
        // The indexed window only matters while the report panel is hidden; while shown, the
        // current navigation window's geometry is used instead.
        if (!_shown && FindIndexedWindow(_entrySettings,
                out VisualElement window, out Button close))
        {
            hash.Add(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(window));
            hash.Add(window.worldBound);
            hash.Add(window.panel.scaledPixelsPerPoint);
            hash.Add(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(close));
            hash.Add(close.enabledInHierarchy);
            hash.Add(NavigationDestination(window));
        }
        if (_shown && _navigationWindow?.panel != null)
        {
            hash.Add(_navigationWindow.worldBound);
            hash.Add(_navigationWindow.panel.scaledPixelsPerPoint);
        }
        hash.Add(HudMenuAllowed(PlacementRefresh.Cached));
        ObjectHelper host = ObjectHelper.Current;
        Cyrolin.UI.Hud.HudRuntimeController hud =
            host != null ? host.GetComponent<Cyrolin.UI.Hud.HudRuntimeController>() : null;
        if (hud != null)
        {
            hash.Add(hud.ReportButtonShown);
            if (hud.TryMenuButtonBounds(_entrySettings, out Rect menuBounds))
                hash.Add(menuBounds);
            _snapshotRects.Clear();
            hud.CollectQuickAccessObstacles(_entrySettings, _snapshotRects);
            foreach (Rect rect in _snapshotRects) hash.Add(rect);
        }
        // This reuses the same rectangle list after the HUD obstacles have been hashed, so its
        // contents are overwritten.
        CollectActionBounds(pixels, false, _snapshotRects);
        foreach (Rect rect in _snapshotRects) hash.Add(rect);
        GameMenuController menu = host != null ? host.GetComponentInChildren<GameMenuController>(true) : null;
        hash.Add(menu != null && SettingsPanelController.Instance != null &&
            menu.QuickNavigationCanUse("Configurations"));
        // Only catalogue entries loaded in either quick-access group are hashed, together with
        // whether each is shown and usable.
        if (menu != null)
            foreach (var entry in GameMenuCatalog.Entries)
                if (QuickAccessPreferences.Current.LoadedInGroup(entry.Item1, true) ||
                    QuickAccessPreferences.Current.LoadedInGroup(entry.Item1, false))
                {
                    hash.Add(menu.ShowsDestination(entry.Item1));
                    hash.Add(menu.QuickNavigationCanUse(entry.Item1));
                }
        // Including the language makes a language switch trigger a new layout.
        hash.Add(LocalizationManager.Language);
        return hash.ToHashCode();
    }

    void PlacementGeometryChanged(GeometryChangedEvent evt)
    {
        // Only real rectangle changes set the flag; events with equal old and new rectangles are
        // ignored.
        if (evt.oldRect != evt.newRect) _entryGeometryDirty = true;
    }

    /// <summary>
    /// The delegate doubles as an installed marker: the fixed elements are registered once, and
    /// ClearPlacementGeometry resets it so the next call registers them again.
    /// </summary>
    void ObservePlacementGeometry()
    {
        if (_placementGeometryChanged == null)
        {
            _placementGeometryChanged = PlacementGeometryChanged;
            ObservePlacementElement(_entrySurface);
            ObservePlacementElement(_root.Q("bug-report-window"));
        }
        // The navigation window is tracked only while the report panel is hidden; switching moves
        // the callback from the old source to the new one.
        VisualElement source = _shown ? null : _navigationWindow;
        if (source != null) _observedSourceBounds = source.worldBound;
        if (source == _observedSource) return;
        _observedSource?.UnregisterCallback(_placementGeometryChanged);
        _observedSource = source;
        _observedSource?.RegisterCallback(_placementGeometryChanged);
    }

    void ObservePlacementElement(VisualElement element)
    {
        if (element == null)
            return;
        element.RegisterCallback(_placementGeometryChanged);
        // Remembered so ClearPlacementGeometry can unregister exactly what was registered.
        _placementGeometry.Add(element);
    }

    void ClearPlacementGeometry()
    {
        foreach (VisualElement element in _placementGeometry)
            element.UnregisterCallback(_placementGeometryChanged);
        _placementGeometry.Clear();
        _observedSource?.UnregisterCallback(_placementGeometryChanged);
        _observedSource = null;
        _placementGeometryChanged = null;
    }

    static bool ProtectsHudMenu(VisualElement element)
    {
        // A null name is matched as an empty string; a tutorial overlay protects the menu only
        // when it lacks the tutorial-guided class.
        return HUD_MENU_PROTECTED_ROOTS.Contains(element.name ?? "") ||
            element.ClassListContains("ll-modal-shell") ||
            element.ClassListContains("modal-overlay") ||
            element.ClassListContains("dialog-overlay") ||
            element.ClassListContains("popup-overlay") ||
            element.ClassListContains("qv-overlay") ||
            element.ClassListContains("dv-overlay") ||
            element.ClassListContains("temper-overlay") ||
            (element.ClassListContains("tutorial-overlay") &&
                !element.ClassListContains("tutorial-guided")) ||
            element.ClassListContains("gq-record-modal") ||
            element.ClassListContains("gq-egg-confirm") ||
            element.ClassListContains("gq-war-confirm");
    }

    void InstallQuickNavigation(VisualElement surface)
    {
        _entrySurface = surface;
        // The button's name differs from hud-main-menu, so ExcludedName does not treat it as an
        // exclusion.
        _hudMenuEntry = new Button(() =>
            ObjectHelper.Current?.GetComponent<Cyrolin.UI.Hud.HudRuntimeController>()?.OpenMenu())
        {
            name = "hud-window-menu"
        };
        _hudMenuEntry.style.position = Position.Absolute;
        _hudMenuEntry.style.backgroundColor = Color.clear;
        _hudMenuEntry.style.borderLeftWidth = _hudMenuEntry.style.borderRightWidth =
            _hudMenuEntry.style.borderTopWidth = _hudMenuEntry.style.borderBottomWidth = 0f;
        _hudMenuEntry.style.marginLeft = _hudMenuEntry.style.marginRight =
            _hudMenuEntry.style.marginTop = _hudMenuEntry.style.marginBottom = 0f;
        _hudMenuEntry.style.paddingLeft = _hudMenuEntry.style.paddingRight =
            _hudMenuEntry.style.paddingTop = _hudMenuEntry.style.paddingBottom = 0f;
        // Starts hidden with no border, margin, padding or background.
        _hudMenuEntry.style.display = DisplayStyle.None;
        // The icon ignores picking so clicks reach the button underneath.
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.style.position = Position.Absolute;
        icon.style.left = Length.Percent(27.083334f);
        icon.style.top = Length.Percent(29.166666f);
        icon.style.width = Length.Percent(43.75f);
        icon.style.height = Length.Percent(47.916664f);
        AtlasIcon.Set(icon, list_of_resourcesDB.instance?
            .getCachedSpriteFromUi2Atlas("hud_v3_menu"), true);
        _hudMenuEntry.Add(icon);
        surface.Add(_hudMenuEntry);
        // Both rails ignore picking themselves, so only their children can take input.
        _quickRail = new VisualElement { name = "report-quick-navigation", pickingMode = PickingMode.Ignore };
        _quickRail.AddToClassList("report-quick-navigation"); surface.Add(_quickRail);
        _quickRailLeft = new VisualElement { name = "report-quick-navigation-left", pickingMode = PickingMode.Ignore };
        _quickRailLeft.AddToClassList("report-quick-navigation"); surface.Add(_quickRailLeft);
    }

    string QuickSelectionSignature(PlayerGeneral player, bool retry)
    {
        QuickAccessPreferences preferences = QuickAccessPreferences.Current;
        // Reuse the cached signature while owner, player and version are
        // unchanged; a retry re-reads it until an account has loaded.
        if (_quickSignature != null && ReferenceEquals(preferences, _signatureOwner) &&
            player == _signaturePlayer &&
            QuickAccessPreferences.Version == _signatureVersion &&
            (preferences.LoadedAccount || !retry))
            return _quickSignature;
        // Counts real reads of the signature, as opposed to cached returns.
        s_signatureReads++;
        _quickSignature = preferences.Signature;
        _signatureOwner = preferences;
        _signaturePlayer = player;
        _signatureVersion = QuickAccessPreferences.Version;
        return _quickSignature;
    }
}
