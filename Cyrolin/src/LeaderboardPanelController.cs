using System;
using UnityEngine;
using UnityEngine.UIElements;

// Unity side of the top-user list. Navigation, formatting and widget
// construction live in LeaderboardView; retries and inspection entry points
// live here.
public sealed class LeaderboardPanelController : MonoBehaviour
{
	private LeaderboardView view;
	private LeaderboardCache cache;
	private int board = -1;
	private UIDocument document;
	private VisualElement geometryRoot;
	private PanelSettings ownedSettings;
	private Action<string> openWebsite;
	private Action<string> inspectPlayer;
	private bool shown;
	// Selected class; reset each time the panel opens.
	private string cls;
	private float nextUiTick;
	// Inputs of the last close-button layout.
	private float closeCaptureDpi;
	private ValueTuple<float, float> closeInputs;
	private bool closeLaidOut;
	// Group whose retry is still being acknowledged, or -1.
	private int categoryRetryGroup = -1;
	// Last screen metrics the safe-area placement was laid out for.
	private int placementWidth;
	private int placementHeight;
	private Rect placementSafeArea;
	private float placementScale;
	private bool placementLaidOut;

	// While a player's build is inspected the panel is hidden and disabled;
	// these hold its prior state.
	private BuildViewerController inspection;
	private StyleEnum<Visibility> savedVisibility;
	private bool savedEnabled;

	public bool IsShown { get { return shown; } }

	private bool Inspecting { get { return inspection != null; } }

	public void Bind(UIDocument target, LeaderboardCache source, Action<string> website)
	{
		// Closing and releasing first keeps a rebind from leaving the old view, its callbacks or a
		// window registration behind.
		Close();
		ReleaseView();
		document = target;
		cache = source;
		openWebsite = website;
		inspectPlayer = InspectRuntime;
		EnsureView();
	}

	private bool EnsureView()
	{
		VisualElement target = document != null ? document.rootVisualElement : null;
		VisualElement panel = target != null
			? target.Q("leaderboard")
			: null;
		if (panel == null)
		{
			return false;
		}
		if (view != null && view.Root == panel)
		{
			return true;
		}
		// The inspection must end before the view is released because restoring it writes to
		// view.Root.
		EndInspection();
		ReleaseView();
		view = new LeaderboardView(target, Select, Close, Website, Inspect, SelectClass);
		// Paired with the unsubscribe in ReleaseView; every new view gets exactly one handler.
		view.Root.Q<Button>("lb-retry").clicked += Retry;
		// A fresh tree must be laid out again even if the viewport is unchanged.
		placementLaidOut = false;
		view.SetPhoneLayout(UiScale.Phone);
		closeLaidOut = false;
		geometryRoot = target;
		geometryRoot.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
		LayoutClose();
		// The document root itself must not catch pointer events.
		target.pickingMode = PickingMode.Ignore;
		view.Root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
		if (shown)
		{
			Render();
		}
		return true;
	}

	private void OnGeometryChanged(GeometryChangedEvent evt)
	{
		LayoutClose();
	}

	private void ReleaseView()
	{
		geometryRoot?.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
		geometryRoot = null;
		if (view != null)
		{
			view.Root.Q<Button>("lb-retry").clicked -= Retry;
			view.Dispose();
		}
		view = null;
	}

	private void LayoutClose()
	{
		if (view == null || document == null)
		{
			return;
		}
		PanelSettings settings = document.panelSettings;
		RenderTexture target = settings != null ? settings.targetTexture : null;
		// Desktop passes a DPI of 0; a phone drawing to a render texture uses the stored capture
		// DPI rather than the screen's.
		float captureDpi = !UiScale.Phone ? 0f
			: target != null ? closeCaptureDpi : Screen.dpi;
		// Unity reports 0 or +Infinity where the platform cannot give a useful DPI.
		if (!(captureDpi > 0f) || float.IsInfinity(captureDpi))
		{
			captureDpi = 0f;
		}
		float pixelSpan = target != null ? target.width : Screen.width;
		VisualElement pt = document.rootVisualElement.panel?.visualTree;
		// Panel scale is device pixels per layout unit, e.g. 1920 px over a 960-unit tree gives 2.
		// Before the first layout the width is 0, so UiScale supplies the value instead.
		float panelScale = pt != null && pt.layout.width > 0f
			? pixelSpan / pt.layout.width : UiScale.PanelScale(pixelSpan);
		var inputs = new ValueTuple<float, float>(panelScale, captureDpi);
		// This runs every frame, so the view is only laid out again when scale or DPI actually
		// change.
		if (closeLaidOut && inputs.Equals(closeInputs))
		{
			return;
		}
		closeLaidOut = true;
		closeInputs = inputs;
		view.LayoutClose(panelScale, captureDpi);
	}

	// True only for the exact public leaderboard page on the game's host.
	public static bool IsLeaderboardUrl(string url)
	{
		Uri u;
		// Scheme, host, path and the exact query string must all match, so reordered or extra
		// query parameters are rejected.
		return Uri.TryCreate(url, UriKind.Absolute, out u)
			&& (u.Scheme == "http" || u.Scheme == "https")
			&& IsLeaderboardHost(u.Host)
			&& u.AbsolutePath == "/actions.php"
			&& u.Query == "?action=leaderboards&by=Richest";
	}

	private static bool IsLeaderboardHost(string host)
	{
		return host == "game.example";
	}

	// Creates the panel under the owner on first use and opens it.
	public static bool TryOpen(AOOlinksOfIntereset owner, UnityEngine.UIElements.VisualTreeAsset layout)
	{
		if (owner == null || layout == null || ObjectHelper.Current == null
			|| ObjectHelper.Current.LocalPlayerObject == null)
		{
			return false;
		}
		LeaderboardPanelController existing = owner.GetComponentInChildren<LeaderboardPanelController>(true);
		// A panel bound to another server is discarded and rebuilt.
		string selected = LeaderboardCache.ConnectionBase(
			ObjectHelper.Current.ConnectTo == ObjectHelper.connection_type.Live);
		// A panel pointing at another base URL would keep serving the other server's data.
		if (existing != null && existing.cache.BaseUrl != selected)
		{
			existing.Close();
			Destroy(existing.gameObject);
			existing = null;
		}
		if (existing == null)
		{
			PanelSettings settings = ObjectHelper.FindSharedPanelSettings();
			if (settings == null)
			{
				return false;
			}
			GameObject host = new GameObject("Leaderboards");
			host.transform.SetParent(owner.transform, false);
			existing = host.AddComponent<LeaderboardPanelController>();
			// Own a copy of the shared settings so the menu scaling can be configured.
			existing.ownedSettings = UiScale.CreateSettings(settings);
			UiScale.ConfigureMenu(existing.ownedSettings, 0f);
			// Sorting order 100 draws this panel above lower-ordered panels that share the
			// settings.
			existing.ownedSettings.sortingOrder = 100;
			UIDocument doc = host.AddComponent<UIDocument>();
			doc.panelSettings = existing.ownedSettings;
			doc.visualTreeAsset = layout;
			existing.Bind(doc,
				new LeaderboardCache(selected,
					() => Time.realtimeSinceStartupAsDouble, null),
				Application.OpenURL);
		}
		existing.Open();
		return true;
	}

	public void Open()
	{
		// Bind lazily rather than assuming the tree exists.
		if (!EnsureView() || shown)
		{
			return;
		}
		// Always start at the Overall list, even if a category was left open.
		board = -1;
		cls = null;
		view.ResetNavigation();
		// Refresh and Render do nothing unless shown, so this has to be set before they run.
		shown = true;
		view.Root.style.display = DisplayStyle.Flex;
		// Paired with UnregisterUIWindow in Close; the shown guards in Open and Close keep the two
		// balanced.
		if (EventSystemManager.Instance != null)
		{
			EventSystemManager.Instance.RegisterUIWindow();
		}
		LayoutClose();
		Refresh();
	}

	public void Close()
	{
		if (!shown)
		{
			return;
		}
		EndInspection();
		// Dismissing is acknowledgement.
		categoryRetryGroup = -1;
		shown = false;
		cache.Cancel();
		view.SetLoading(false);
		view.Root.style.display = DisplayStyle.None;
		if (EventSystemManager.Instance != null)
		{
			EventSystemManager.Instance.UnregisterUIWindow();
		}
	}

	public void BindInspection(Action<string> inspect)
	{
		inspectPlayer = inspect;
	}

	private void Inspect(string name)
	{
		// Inspecting your own row only shows a warning.
		if (string.Equals(name, ObjectHelper.LocalPlayerComponent<PlayerAccountInfo>()
			?.PlayerNickname, StringComparison.OrdinalIgnoreCase))
		{
			ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current,
				ArmoryLocalizationHelper.LocalizeWithFallback("ui.leaderboard.self",
					"This is your own row."),
				false);
			return;
		}
		inspectPlayer(name);
		BuildViewerController viewer = BuildViewerController.Instance;
		// The inspect handler can refuse without opening a viewer.
		if (!shown || Inspecting || viewer == null || !viewer.IsShowing(name))
		{
			return;
		}
		inspection = viewer;
		viewer.InspectionClosed += EndInspection;
		// Saved before hiding so EndInspection can restore exactly what was there.
		savedVisibility = view.Root.style.visibility;
		savedEnabled = view.Root.enabledSelf;
		view.Root.style.visibility = Visibility.Hidden;
		view.Root.SetEnabled(false);
		// No loads run while hidden; OnCacheChanged and Render also return early during
		// inspection.
		cache.Cancel();
	}

	private void EndInspection()
	{
		if (!Inspecting)
		{
			return;
		}
		// Unsubscribing keeps a later close of the viewer from restoring the panel a second time.
		inspection.InspectionClosed -= EndInspection;
		inspection = null;
		// Put back the state saved when the inspection began.
		view.Root.style.visibility = savedVisibility;
		view.Root.SetEnabled(savedEnabled);
	}

	private static void InspectRuntime(string name)
	{
		PlayerGeneral general = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
		if (general != null)
		{
			general.InspectPlayer(name);
		}
	}

	private void Select(int index)
	{
		board = index;
		OnCacheChanged();
	}

	private void SelectClass(string value)
	{
		cls = value;
		OnCacheChanged();
	}

	// The class filter, for boards that have class pages.
	private string BoardClass
	{
		get
		{
			// Reads Catalog[board], so this is only valid when board is 0 or more.
			return LeaderboardCache.HasClassPages(cache.Catalog[board].Id) ? cls : null;
		}
	}

	private void Retry()
	{
		if (!shown)
		{
			return;
		}
		// On an open category of the overall list, retry only that group's boards.
		if (board == -1 && view.Group >= 0 && cache.CatalogError == null)
		{
			int group = view.Group;
			categoryRetryGroup = group;
			cache.AllowRetry(-1, null,
				i => LeaderboardView.GroupOf(cache.Catalog[i].Id) == group);
			OnCacheChanged();
			return;
		}
		cache.AllowRetry(board, board >= 0 ? BoardClass : null, null);
		// The overall list is reloaded through Refresh, which does nothing while the cache is
		// busy.
		if (board < 0)
		{
			Refresh();
			return;
		}
		OnCacheChanged();
	}

	// A board or page arrived (or didn't). Keep loading whatever is wanted next.
	private void OnCacheChanged()
	{
		if (!shown || Inspecting)
		{
			return;
		}
		// Once idle, drop the retry acknowledgement unless its group is still open.
		if (!cache.Busy && !cache.Scanning
			&& (board != -1 || view.Group != categoryRetryGroup))
		{
			categoryRetryGroup = -1;
		}
		// Busy and Scanning gate every branch, so at most one load is started per call.
		if (!cache.Busy && !cache.Scanning && board >= 0 && cache.Catalog[board].Listed)
		{
			string cls = BoardClass;
			if (cache.WaitSeconds(board, cls) == 0)
			{
				cache.Load(board, cls, OnCacheChanged);
			}
		}
		else if (!cache.Busy && !cache.Scanning && board == -1 && view.Group >= 0)
		{
			// The overall category screen only reloads failed boards of its own group.
			int group = view.Group;
			for (int i = 0; i < cache.Catalog.Count; i++)
			{
				if (cache.Catalog[i].Listed && cache.Get(i).Error != null
					&& cache.WaitSeconds(i) == 0
					&& LeaderboardView.GroupOf(cache.Catalog[i].Id) == group)
				{
					cache.Load(i, OnCacheChanged);
					// This returns before Render; the completion callback comes back here and
					// renders.
					return;
				}
			}
			// No failed board in the group can be loaded now, so the retry acknowledgement ends.
			categoryRetryGroup = -1;
		}
		// Load one missing page per call; each completion re-enters here.
		else if (!cache.Busy && !cache.Scanning && cache.CatalogError == null
			&& (board == -2 || board == -1 && view.Group < 0))
		{
			int page = cache.NextMissingOverallPage();
			if (page >= 0)
			{
				cache.Load(page, OnCacheChanged);
			}
		}
		Render();
	}

	private void Refresh()
	{
		if (!shown)
		{
			return;
		}
		if (!cache.Busy)
		{
			cache.RefreshAll(OnCacheChanged);
		}
		Render();
	}

	private void Render()
	{
		if (!shown || Inspecting)
		{
			return;
		}
		// If a category loses all its members while open, climb back to Overall
		// rather than showing a stale sub-list.
		if (board >= 0 && !cache.Catalog[board].Listed)
		{
			board = -1;
		}
		view.Render(cache, board, cls,
			categoryRetryGroup >= 0 && view.Group == categoryRetryGroup);
	}

	private void Website()
	{
		openWebsite(cache.BaseUrl + "/actions.php?action=leaderboards&by="
			+ (board < 0 ? "Richest" : cache.Catalog[board].Id));
	}

	private void LateUpdate()
	{
		// An inspection viewer is in front and must keep Escape to itself.
		if (!shown || Inspecting)
		{
			return;
		}
		// The escape layer claim stops another window from handling the same key press.
		if (Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
		{
			Close();
			return;
		}

		// Keep the close button and safe-area placement current every frame.
		LayoutClose();
		LayoutPlacement();

		// Refresh the standings about once a second.
		if (Time.unscaledTime < nextUiTick)
		{
			return;
		}
		// Unscaled time keeps the tick running while timeScale is 0.
		nextUiTick = Time.unscaledTime + 1f;
		UpdateStandings();
	}

	private void LayoutPlacement()
	{
		int screenWidth = Screen.width;
		int screenHeight = Screen.height;
		float scale = document.panelSettings.scale;
		Rect rawSafeArea = Screen.safeArea;
		if (placementLaidOut && placementWidth == screenWidth
			&& placementHeight == screenHeight
			&& placementSafeArea.Equals(rawSafeArea) && placementScale == scale)
		{
			return;
		}
		view.SetSafeArea(
			new Rect(rawSafeArea.x / scale, rawSafeArea.y / scale,
				rawSafeArea.width / scale, rawSafeArea.height / scale),
			new Vector2(screenWidth / scale, screenHeight / scale));
		placementWidth = screenWidth;
		placementHeight = screenHeight;
		placementSafeArea = rawSafeArea;
		placementScale = scale;
		placementLaidOut = true;
	}

	private void UpdateStandings()
	{
		// Never overlap a full scan.
		if (!shown || cache.Scanning)
		{
			return;
		}
		Refresh();
	}

	private void OnDisable()
	{
		// Closing on disable releases the UI window registration and cancels loads.
		Close();
	}

	private void OnDestroy()
	{
		Close();
		ReleaseView();
		if (ownedSettings != null)
		{
			// These settings are the copy made in TryOpen, so only that copy is destroyed here.
			Destroy(ownedSettings);
		}
	}

}
