/*
 * Lays out two vertical rails of square quick-navigation buttons beside the current navigation
 * window, splits them into pages when they don't fit, and places a separate HUD menu entry in a
 * free spot. LayoutQuickNavigation finds the window, PlaceQuickNavigation measures the side gaps
 * and filters the saved ids, and PlaceQuickPage picks the page and calls RebuildQuickNavigation,
 * which recreates buttons only when the page content changed. Button clicks go through
 * SwitchWindow, OpenQuickAccess or CloseWindowBefore into SwitchWindowRoutine. That routine
 * presses the current window's close button and runs the target action only if the window really
 * went away. _switchingWindow blocks re-entry until the routine's finally block clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyrolin.UI.Hud;
using UnityEngine;
using UnityEngine.UIElements;
public sealed partial class BugReportPanelController : MonoBehaviour
{
	/// <summary>
	/// Order-sensitive, element-by-element comparison of two id lists; both lists must be non-null.
	/// </summary>
	static bool SameIds(List<string> a, List<string> b)
	{
		if (a.Count != b.Count) return false;
		for (var i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
		return true;
	}
	void RebuildQuickNavigation(List<string> left, List<string> right, bool pagerLeft)
	{
		// Layout runs this on every pass, so the rails are rebuilt only when the page, the page
		// count, the pager side or either id list differs from the last build.
		if (_builtPage == _quickPage && _builtPages == _quickPages && _builtPagerLeft == pagerLeft && SameIds(_builtLeft, left) && SameIds(_builtRight, right))
			return;
		_builtPage = _quickPage;
		_builtPages = _quickPages;
		_builtPagerLeft = pagerLeft;
		_builtLeft.Clear(); _builtLeft.AddRange(left);
		_builtRight.Clear(); _builtRight.AddRange(right);
		_entryGeometryDirty = true;
		// The report entry may have been moved into the right rail by LayoutQuickNavigation, so it
		// is moved back to the surface before the rail is cleared.
		if (_entry != null && _entry.parent == _quickRail) _entrySurface.Add(_entry);
		_quickRail.Clear();
		_quickRailLeft.Clear();
		_quickButtons.Clear();
		_quickNext = null;
		foreach (var id in left) AddQuickNavigationButton(_quickRailLeft, id);
		foreach (var id in right) AddQuickNavigationButton(_quickRail, id);
		// A pager exists only when there is more than one page, and it sits on the rail that
		// PlaceQuickPage gave a spare row to.
		if (_quickPages > 1) AddQuickPager(pagerLeft ? _quickRailLeft : _quickRail);
		var edit = list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("items_icon_plus");
		_quickEditLeft = QuickIconButton("quick-access-edit-left", OpenQuickAccess, edit);
		_quickEditRight = QuickIconButton("quick-access-edit-right", OpenQuickAccess, edit);
		// Both edit buttons use the same plus sprite, and their first child, the icon, is dimmed
		// to 75% opacity.
		_quickEditLeft[0].style.opacity = _quickEditRight[0].style.opacity = 0.75f;
		// The edit buttons are added last, so each one ends up at the bottom of its rail.
		_quickRailLeft.Add(_quickEditLeft);
		_quickRail.Add(_quickEditRight);
	}
	void AddQuickPager(VisualElement rail)
	{
		// Advances the page cyclically, so with 3 pages, page index 2 goes back to 0. It then
		// re-runs entry layout with the stored inputs, which rebuilds the rails for the new page.
		_quickNext = new Button(() => { _quickPage = (_quickPage + 1) % _quickPages; LayoutEntry(_entryPlacementInputs.Item1, _entryPlacementInputs.Item2); }) { name = "quick-navigation-page" };
		// The label is 1-based, so page index 0 of 3 shows "1/3". It stays current because any
		// page change triggers a rebuild.
		_quickNext.text = (_quickPage + 1) + "/" + _quickPages;
		_quickNext.AddToClassList("report-quick-navigation-button");
		_quickNext.AddToClassList("report-quick-navigation-page");
		rail.Add(_quickNext);
	}
	void AddQuickNavigationButton(VisualElement rail, string id)
	{
		var b = QuickIconButton("quick-navigation-" + id, () => SwitchWindow(id), GameMenuCatalog.HeaderIcon(id));
		rail.Add(b);
		_quickButtons.Add(id, b);
	}
	static Button QuickIconButton(string name, System.Action click, Sprite sprite)
	{
		var button = new Button(click) { name = name };
		button.AddToClassList("report-quick-navigation-button");
		// The icon ignores picking so that clicks land on the button itself.
		var icon = new VisualElement { pickingMode = PickingMode.Ignore };
		icon.AddToClassList("report-quick-navigation-icon");
		AtlasIcon.Set(icon, sprite, true);
		button.Add(icon);
		return button;
	}
	/// <summary>
	/// Fills the window, its close button and its catalog destination. When the report panel is
	/// shown, the report window is the target and there is no destination. If no indexed window is
	/// found, all three stay null and quick navigation is not placed.
	/// </summary>
	void FindNavigationWindow()
	{
		_navigationWindow = null;
		_navigationClose = null;
		_navigationDestination = null;
		if (_shown)
		{
			_navigationWindow = _root.Q("bug-report-window");
			_navigationClose = _close;
			return;
		}
		if (!FindIndexedWindow(_entrySettings, out var window, out var close)) return;
		_navigationWindow = window;
		_navigationClose = close;
		_navigationDestination = NavigationDestination(window);
	}
	static bool ExcludesQuickNavigation(VisualElement window)
	{
		// Walks from the window itself up through all its ancestors and matches any of the listed
		// names.
		for (var node = window; node != null; node = node.parent)
			if (node.name == "game-menu" || node.name == "game-menu-sheet" || node.name == "npcVendor" || node.name == "front-door" || node.name == "server-switch" || node.name == "hud-main-menu" || node.name == "hud-pets")
				return true;
		return false;
	}
	/// <summary>
	/// Maps a window to the catalog id of the menu destination it represents. Unknown windows map
	/// to null, so no button is disabled as the current one.
	/// </summary>
	static string NavigationDestination(VisualElement window)
	{
		if (window.name == "achievement-panel" || window.ClassListContains("achievement-panel")) return "Achivements";
		switch (window.name)
		{
			case "ps-panel": return "MyStats";
			case "Items/Window": return "OpenBag";
			case "armory-root": return "Armory";
			case "Quests/Root": return "Quests";
			case "skills-window": return "Skills";
			case "chat-window": return "ChatBtn";
			case "guild-panel": return "MyGuild";
			case "friends": return "FriendsSection";
			case "mail-window": return "Mailbox";
			case "prof-window": return "Professions";
			case "settings-window": return "Configurations";
			case "gemShop":
			case "gemShop-window": return "GemStore";
			// The shop window counts as the gem store only while the shop view's tab is "gems". A
			// missing helper or shop falls through to the premium shop id.
			case "shop-window":
				var helper = ObjectHelper.Current;
				var shop = helper != null ? helper.GetComponentInChildren<ShopController>(true) : null;
				return shop?.View?.Tab == "gems" ? "GemStore" : "OpenPremiumShop";
			default: return null;
		}
	}
	/// <summary>
	/// Returns false only when the rails could not be placed and the report panel is hidden. The
	/// opening state and successful placement both return true.
	/// </summary>
	bool LayoutQuickNavigation(Vector2 pixels, Rect safe, float scale)
	{
		_document.rootVisualElement.style.visibility = _shown ? Visibility.Visible : Visibility.Hidden;
		// Puts the entry document one sorting step above the owned panel while the report is
		// shown, and one step below otherwise.
		_entrySettings.sortingOrder = _shown ? _ownedSettings.sortingOrder + 1 : _ownedSettings.sortingOrder - 1;
		_entry.SetEnabled(!_shown);
		if (_opening)
		{
			_hudMenuEntry.style.display = DisplayStyle.None;
			_quickRail.style.display = _quickRailLeft.style.display = DisplayStyle.None;
			return true;
		}
		FindNavigationWindow();
		// Bounds are cleared before placement so that the HUD entry doesn't avoid stale rails when
		// placement fails.
		_quickRightBounds = _quickLeftBounds = default;
		var gameObject = ObjectHelper.Current;
		var hud = gameObject != null ? gameObject.GetComponent<HudRuntimeController>() : null;
		_quickObstacles.Clear();
		hud?.CollectQuickAccessObstacles(_entrySettings, _quickObstacles);
		// Converts the bottom-up pixel safe area to top-down panel units. With a screen height of
		// 1080, safe yMax of 1040 and scale 2, y becomes 20.
		var full = new Rect(safe.xMin / scale, (pixels.y - safe.yMax) / scale, safe.width / scale, safe.height / scale);
		var menu = gameObject != null ? gameObject.GetComponentInChildren<GameMenuController>(true) : null;
		// A 4-pixel gap rounded to whole device pixels and expressed in panel units. At scale 1.5
		// this is round(6)/1.5 = 4.
		var gap = Mathf.Round(4f * scale) / scale;
		var placeQuick = _navigationWindow != null && PlaceQuickNavigation(full, scale, menu, gap);
		// Placed after the rails so that it can avoid their bounds.
		LayoutHudMenuEntry(scale, full, _quickObstacles);
		if (!placeQuick)
			return ResetQuickNavigationEntry();

		var side = _quickRightBounds.width;
		foreach (var pair in _quickButtons)
		{
			pair.Value.tooltip = pair.Key == "GemStore" ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.gem_shop.title", "Gem shop") : GameMenuCatalog.DestinationName(pair.Key, CatalogName(pair.Key));
			// A button is disabled for the current destination, during a switch, while the close
			// button is disabled, or when the menu refuses that id.
			pair.Value.SetEnabled(pair.Key != _navigationDestination && !_switchingWindow && _navigationClose.enabledInHierarchy && menu != null && menu.QuickNavigationCanUse(pair.Key));
			pair.Value.style.width = side;
			pair.Value.style.height = side;
		}
		if (_quickNext != null)
		{
			_quickNext.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.game_menu.quick_access.next_page", "Next quick-access page");
			_quickNext.style.width = side;
			_quickNext.style.height = side;
			_quickNext.style.fontSize = Mathf.Max(16f, 16f / scale);
		}
		// The report entry becomes a rail button just above the right edit button. This is why
		// PlaceQuickPage reserves two extra rows on the right.
		if (_entry.parent != _quickRail) _quickRail.Insert(_quickRail.IndexOf(_quickEditRight), _entry);
		for (var i = 0; i < _quickRailLeft.childCount; i++) _quickRailLeft[i].style.marginBottom = gap;
		for (var i = 0; i < _quickRail.childCount; i++) _quickRail[i].style.marginBottom = gap;
		// The edit buttons also need the settings panel to exist and the Configurations
		// destination to be usable.
		var canEdit = !_switchingWindow && _navigationClose.enabledInHierarchy && SettingsPanelController.Instance != null && menu != null && menu.QuickNavigationCanUse("Configurations");
		LayoutQuickEdit(_quickEditLeft, side, canEdit);
		LayoutQuickEdit(_quickEditRight, side, canEdit);
		_entry.AddToClassList("report-quick-navigation-button");
		_entry.Q("report-bug-entry-label").style.display = DisplayStyle.None;
		_entry.style.position = Position.Relative;
		_entry.style.left = _entry.style.top = 0f;
		_entry.style.minWidth = _entry.style.minHeight = side;
		_entry.style.width = _entry.style.height = side;
		ShowEntry(true);
		EntryCoversAction = false;
		return true;
	}
	static void LayoutQuickEdit(Button button, float side, bool enabled)
	{
		button.tooltip = SettingsCopy.Text("Quick access buttons");
		button.style.width = button.style.height = side;
		button.SetEnabled(enabled);
	}
	/// <summary>
	/// Picks a button side in pixels from a size preference of 0, 1 or 2. Example: rail 60 and
	/// clearance 65 give minimum 48, preferred 60, maximum 65. With clearance 49 the range is under
	/// 2, so every size gives 48. With rail 40, preferred is raised to 48 and equals the minimum,
	/// so it becomes floor((48+60)/2) = 54.
	/// </summary>
	internal static float QuickAccessSidePixels(int size, float railPixels, float clearancePixels)
	{
		var preferred = Mathf.Max(Mathf.Floor(railPixels), 48f);
		var minimum = Mathf.Max(48f, preferred - 12f);
		// The 0.1 lets a clearance such as 63.99 floor to 64 rather than 63.
		var maximum = Mathf.Max(48f, Mathf.Min(preferred + 12f, Mathf.Floor(clearancePixels + 0.1f)));
		if (maximum - minimum < 2f) preferred = minimum = maximum = Mathf.Min(minimum, maximum);
		else if (preferred <= minimum || preferred >= maximum) preferred = Mathf.Floor((minimum + maximum) * 0.5f);
		return size <= 0 ? minimum : size >= 2 ? maximum : preferred;
	}
	/// <summary>
	/// Keeps one pixel of slack from the side space, with 48 pixels as the lower limit.
	/// </summary>
	internal static float QuickAccessClearancePixels(float sideSpacePixels)
		=> Mathf.Max(48f, sideSpacePixels - 1f);
	bool PlaceQuickNavigation(Rect safe, float scale, GameMenuController menu, float rowGap)
	{
		// The window's world bound is converted to the same pixel-based units as the safe rect.
		var b = _navigationWindow.worldBound;
		var panelScale = _navigationWindow.panel.scaledPixelsPerPoint / scale;
		var windowPixels = new Rect(b.position * panelScale, b.size * panelScale);
		// Both rails use the narrower of the two side gaps, so they have equal width. Less than
		// about 48 pixels means no rails.
		var side = Mathf.Min(windowPixels.xMin - safe.xMin, safe.xMax - windowPixels.xMax);
		if (side * scale < 47.9f) return false;
		var preferences = QuickAccessPreferences.Current;
		var sidePixels = QuickAccessSidePixels(preferences.LoadedSize, UiScale.QuickNavigationRailWidth * scale, QuickAccessClearancePixels(side * scale));
		// The rail is moved at most 8 units away from the window. With a side gap of 40 and width
		// 30 the inset is 8, and with a gap of 32 it is 2.
		var width = sidePixels / scale; var inset = Mathf.Clamp(side - width, 0f, 8f);
		var left = new Rect(windowPixels.xMin - inset - width, safe.yMin, width, safe.height);
		var right = new Rect(windowPixels.xMax + inset, safe.yMin, width, safe.height);
		// A 48-pixel square at the top-left of the safe area is kept free on the left rail only.
		var lockZone = new Rect(safe.position, Vector2.one * (48f / scale));
		left = ClearRailSpan(left, lockZone);
		right = ClearRailSpan(right, null);
		VisibleQuickIds(preferences, menu, true, _quickIdsLeft);
		VisibleQuickIds(preferences, menu, false, _quickIdsRight);
		return PlaceQuickPage(left, right, rowGap, _quickIdsLeft, _quickIdsRight, windowPixels.yMin);
	}
	static Rect ClearRailSpan(Rect rail, Rect? obstacle)
	{
		// Returns the taller of the segments above and below the obstacle, keeping x and width.
		// For a rail at y 0..400 and an obstacle at y 0..24, the result is 24..400.
		var best = new Rect(rail.position, new Vector2(rail.width, 0));
		var top = rail.yMin;
		if (obstacle is Rect blocked && rail.Overlaps(blocked))
		{
			var end = Mathf.Max(top, blocked.yMin);
			if (end - top > best.height) { best.y = top; best.height = end - top; }
			top = Mathf.Max(top, blocked.yMax);
		}
		if (rail.yMax - top > best.height) { best.y = top; best.height = rail.yMax - top; }
		return best;
	}
	internal static float RailTop(Rect span, float height, float windowTop)
		=> Mathf.Clamp(windowTop, span.yMin, Mathf.Max(span.yMin, span.yMax - height));
	/// <summary>
	/// Counts the rows of width-sized squares that fit, where n*side+(n-1)*gap ≤ height. Height
	/// 300, side 48 and gap 4 give floor(304/52) = 5. The 0.001 absorbs rounding when the fit is
	/// exact.
	/// </summary>
	static int RailRows(Rect span, float rowGap) => Mathf.FloorToInt((span.height + rowGap + .001f) / (span.width + rowGap));
	/// <summary>
	/// Inverse of RailRows, with no gap after the last row. A count of 0 gives 0.
	/// </summary>
	static float RailHeight(int count, float side, float rowGap) => Mathf.Max(0f, count * (side + rowGap) - rowGap);
	/// <summary>
	/// Ceiling division, so 7 ids with capacity 3 give 3 pages. Zero capacity gives 0 pages.
	/// </summary>
	static int PageCount(int count, int capacity) => capacity <= 0 ? 0 : (count + capacity - 1) / capacity;
	static void VisibleQuickIds(QuickAccessPreferences preferences, GameMenuController menu, bool left, List<string> ids)
	{
		ids.Clear();
		preferences.CopyGroup(left, ids);
		// Iterates backwards so that removals don't skip ids. A null menu empties the list.
		for (var i = ids.Count - 1; i >= 0; i--)
			if (menu == null || !menu.ShowsDestination(ids[i])) ids.RemoveAt(i);
	}
	static void CopyPage(List<string> ids, bool paged, int page, int capacity, List<string> into)
	{
		into.Clear();
		// A side with fewer pages than the shared count gets an empty slice on later pages,
		// because start is past the end.
		var start = paged ? page * capacity : 0;
		var end = paged ? Mathf.Min(ids.Count, start + capacity) : ids.Count;
		for (var i = start; i < end; i++) into.Add(ids[i]);
	}
	static string CatalogName(string id)
	{
		foreach (var entry in GameMenuCatalog.Entries)
			if (entry.Item1 == id) return entry.Item4;
		// Layout calls this for every non-gem button, so an id missing from the catalog aborts the
		// layout pass with this exception.
		throw new InvalidOperationException("Quick navigation id is not in the menu catalog: " + id);
	}
	bool PlaceQuickPage(Rect left, Rect right, float rowGap, List<string> leftIds, List<string> rightIds, float windowTop)
	{
		// One row on the left is reserved for the edit button, and two on the right for the report
		// entry and the edit button. Either rail with no usable row fails placement.
		var fullLeft = RailRows(left, rowGap) - 1; var fullRight = RailRows(right, rowGap) - 2;
		if (fullLeft < 1 || fullRight < 1) return false;
		var pagedLeft = leftIds.Count > fullLeft; var pagedRight = rightIds.Count > fullRight;
		var paged = pagedLeft || pagedRight;
		// The pager goes on the left if the left side is paged and can spare a row, or if the
		// right side can't spare one. Otherwise the right side gives up a row, and if neither side
		// can, placement fails. Example: left 4 rows with 6 ids and right 3 rows with 2 ids put
		// the pager on the left, leaving 3 rows and 2 pages.
		var pager = paged && fullLeft > 1 && (pagedLeft || fullRight == 1);
		if (pager) { fullLeft--; pagedLeft = leftIds.Count > fullLeft; }
		else if (paged && fullRight > 1) { fullRight--; pagedRight = rightIds.Count > fullRight; }
		else if (paged) return false;
		var leftPages = pagedLeft ? PageCount(leftIds.Count, fullLeft) : 1;
		var rightPages = pagedRight ? PageCount(rightIds.Count, fullRight) : 1;
		// Both rails share one page index, so a single pager steps both of them.
		_quickPages = Mathf.Max(leftPages, rightPages);
		// Clamping keeps a stored page valid after ids are removed.
		_quickPage = Mathf.Clamp(_quickPage, 0, _quickPages - 1);
		CopyPage(leftIds, pagedLeft, _quickPage, fullLeft, _quickPageLeft); CopyPage(rightIds, pagedRight, _quickPage, fullRight, _quickPageRight);
		RebuildQuickNavigation(_quickPageLeft, _quickPageRight, pager);
		// _quickNext exists only when there is more than one page, so the pager row is counted
		// only then.
		var leftRows = _quickPageLeft.Count + 1 + (_quickNext != null && pager ? 1 : 0);
		var rightRows = _quickPageRight.Count + 2 + (_quickNext != null && !pager ? 1 : 0);
		var leftHeight = RailHeight(leftRows, left.width, rowGap); var rightHeight = RailHeight(rightRows, right.width, rowGap);
		var leftTop = RailTop(left, leftHeight, windowTop); var rightTop = RailTop(right, rightHeight, windowTop);
		var commonTop = Mathf.Min(leftTop, rightTop);
		// Both rails start at the higher of their tops, but only when that top lies inside both
		// spans.
		if (commonTop >= Mathf.Max(left.yMin, right.yMin)) leftTop = rightTop = commonTop;
		left.y = leftTop; left.height = leftHeight; right.y = rightTop; right.height = rightHeight;
		_quickLeftBounds = left; _quickRightBounds = right;
		PlaceQuickRail(_quickRailLeft, left); PlaceQuickRail(_quickRail, right);
		return true;
	}
	void LayoutHudMenuEntry(float scale, Rect safe, List<Rect> obstacles)
	{
		// The entry stays hidden unless a candidate below passes every check.
		_hudMenuEntry.style.display = DisplayStyle.None;
		if (_shown || _navigationWindow == null || !HudMenuAllowed(PlacementRefresh.Cached))
			return;
		var hud = ObjectHelper.Current?.GetComponent<HudRuntimeController>();
		if (hud == null || !hud.TryMenuButtonBounds(_entrySettings, out var preferred)) return;
		var panelScale = _navigationWindow.panel.scaledPixelsPerPoint / scale;
		var b = _navigationWindow.worldBound; var windowPixels = new Rect(b.position * panelScale, b.size * panelScale);
		var side = 48f / scale;
		var left = safe.xMin; var bottom = safe.yMax - side; var right = safe.xMax - side;
		var candidates = _menuPositions;
		// The HUD's own preferred bounds come first, followed by the top-left, bottom-left,
		// top-right and bottom-right corners of the safe area.
		candidates[0] = new Rect(preferred.position / scale, preferred.size / scale);
		candidates[1] = new Rect(left, safe.yMin, side, side);
		candidates[2] = new Rect(left, bottom, side, side);
		candidates[3] = new Rect(right, safe.yMin, side, side);
		candidates[4] = new Rect(right, bottom, side, side);
		foreach (var candidate in candidates)
		{
			// A candidate must lie fully in the safe area and clear the window, both rails and
			// every HUD obstacle. The first one that qualifies wins.
			if (candidate.xMin < safe.xMin || candidate.yMin < safe.yMin || candidate.xMax > safe.xMax || candidate.yMax > safe.yMax
				|| candidate.Overlaps(windowPixels) || candidate.Overlaps(_quickLeftBounds) || candidate.Overlaps(_quickRightBounds) || Overlaps(candidate, obstacles))
				continue;
			var local = _entrySurface.WorldToLocal(candidate.position);
			_hudMenuEntry.style.left = local.x; _hudMenuEntry.style.top = local.y; _hudMenuEntry.style.width = candidate.width; _hudMenuEntry.style.height = candidate.height;
			_hudMenuEntry.style.display = DisplayStyle.Flex;
			return;
		}
	}
	void PlaceQuickRail(VisualElement rail, Rect bounds)
	{
		var local = _entrySurface.WorldToLocal(bounds.position);
		rail.style.left = local.x;
		rail.style.top = local.y;
		rail.style.width = bounds.width;
		rail.style.height = bounds.height;
		rail.style.display = DisplayStyle.Flex;
	}
	/// <summary>
	/// Hides both rails and returns the entry to a labelled, absolutely placed button on the
	/// surface. While the report is shown, the entry is left as it is and true is returned.
	/// </summary>
	bool ResetQuickNavigationEntry()
	{
		_quickRail.style.display = _quickRailLeft.style.display = DisplayStyle.None;
		if (_shown) return true;
		if (_entry.parent != _entrySurface) _entrySurface.Add(_entry);
		_entry.RemoveFromClassList("report-quick-navigation-button");
		_entry.Q("report-bug-entry-label").style.display = DisplayStyle.Flex;
		_entry.style.position = Position.Absolute;
		_entry.style.marginBottom = StyleKeyword.Null;
		return false;
	}
	void OpenQuickAccess()
	{
		var settings = SettingsPanelController.Instance;
		var gameObject = ObjectHelper.Current;
		var menu = gameObject != null ? gameObject.GetComponentInChildren<GameMenuController>(true) : null;
		if (settings == null || menu == null || !menu.QuickNavigationCanUse("Configurations") || _switchingWindow || _opening || _navigationClose == null || !_navigationClose.enabledInHierarchy)
			return;
		// When settings is already the open window, quick access opens directly. Otherwise
		// settings is first closed through the switch routine, with a null id so that no
		// destination check ends the routine early.
		if (_navigationDestination == "Configurations") { settings.OpenQuickAccess(); return; }
		_switchingWindow = true;
		StartCoroutine(SwitchWindowRoutine(null, () => { if (settings != null) settings.OpenQuickAccess(); }, _navigationClose));
	}
	void SwitchWindow(string id)
	{
		// The state is checked again here because it may have changed since the last layout
		// enabled this button.
		if (id == _navigationDestination || _switchingWindow || _opening || _navigationClose == null || !_navigationClose.enabledInHierarchy)
			return;
		var gameObject = ObjectHelper.Current;
		var menu = gameObject != null ? gameObject.GetComponentInChildren<GameMenuController>(true) : null;
		if (menu == null || !menu.ShowsDestination(id) || !menu.QuickNavigationCanUse(id))
			return;
		_switchingWindow = true;
		StartCoroutine(SwitchWindowRoutine(id, () => { if (menu != null) menu.InvokeFromQuickNavigation(id); }, _navigationClose));
	}
	public void CloseWindowBefore(System.Action open)
	{
		if (open == null || !CanOpenHudMenu()) return;
		FindNavigationWindow();
		// With no window to close, the action runs immediately. A disabled close button means
		// nothing happens.
		if (_navigationClose == null) { open(); return; }
		if (!_navigationClose.enabledInHierarchy) return;
		_switchingWindow = true;
		StartCoroutine(SwitchWindowRoutine(null, open, _navigationClose));
	}
	public bool CanOpenHudMenu()
		=> HudMenuAllowed(PlacementRefresh.Full);
	bool HudMenuAllowed(PlacementRefresh refresh)
	{
		// Blocks the HUD menu while switching, opening or modal, with no local player, during a
		// trade, while a gem purchase is pending, or while the shared popup is shown. The
		// placement index is refreshed only after those checks pass.
		if (_switchingWindow || _opening || _modal) return false;
		var gameObject = ObjectHelper.Current;
		if (gameObject == null) return false;
		var player = gameObject.LocalPlayerObject;
		if (player == null) return false;
		var inventory = player.GetComponent<PlayerInventory>();
		if (!string.IsNullOrEmpty(inventory?.TradingWith)
			|| gameObject.IAPmanager != null && gameObject.IAPmanager.GemPurchasePending
			|| gameObject.GetComponent<SharedPopupController>()?.IsShown == true) return false;
		RefreshPlacementIndex(refresh, _entrySettings);
		return !IndexedMenuBlocked(_entrySettings);
	}
	static bool Overlaps(Rect rect, List<Rect> obstacles)
	{
		foreach (var obstacle in obstacles) if (rect.Overlaps(obstacle)) return true;
		return false;
	}
	IEnumerator SwitchWindowRoutine(string id, System.Action open, Button close)
	{
		using var fontChurn = PanelWindowSizing.BeginBuild(null);
		try
		{
			var fromReport = _shown;
			// The close is submitted and then two frames pass. A close button that is still
			// attached and visible means the window stayed open, so the target is not opened.
			SubmitNavigationClose(close);
			yield return null;
			yield return null;
			if (close.panel != null && Visible(close)) yield break;
			// Closing the report reveals the indexed window beneath it. That window is closed too,
			// unless it is already the requested destination.
			if (fromReport)
			{
				RefreshPlacementIndex(PlacementRefresh.Full, _entrySettings);
				FindNavigationWindow();
				if (id != null && id == _navigationDestination) yield break;
				if (_navigationClose != null)
				{
					var sourceClose = _navigationClose;
					SubmitNavigationClose(sourceClose);
					yield return null;
					yield return null;
					if (sourceClose.panel != null && Visible(sourceClose))
						yield break;
				}
			}
			open();
		}
		finally
		{
			// Cleared in finally so that an early yield break still lets later switches run.
			_switchingWindow = false;
		}
	}
}
