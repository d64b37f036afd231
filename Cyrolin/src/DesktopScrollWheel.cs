/*
 * Widens the mouse-wheel step of UI Toolkit ScrollViews on non-phone builds. A persistent
 * component, created after the first scene load, rescans every active UIDocument once per second.
 * On each scan it drops panels and roots that are no longer attached, hooks a trickle-down wheel
 * handler on each new panel, and seeds each new root's ScrollViews. The wheel handler also
 * upgrades any ScrollView above the event target, so views created between scans are covered on
 * their first wheel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Phone scrolling keeps its authored wheel step. The desktop render surface is much
/// larger and native UI Toolkit uses a fixed raw wheel distance of 18, so only that unchanged native
/// default is widened there when a wheel reaches an ancestor ScrollView.
/// </summary>
[DefaultExecutionOrder(-900)]
public sealed class DesktopScrollWheel : MonoBehaviour
{
	/// <summary>
	/// Six times the native 18, so one wheel notch moves a desktop view as far as six default
	/// notches would.
	/// </summary>
	public const float DefaultStep = 108f;
	public const float UnityDefaultStep = 18f;
	private const float ScanSeconds = 1f;
	/// <summary>
	/// Maps each panel to the visual tree that received the wheel callback, so the same tree can be
	/// unregistered later even if the panel has since been reused.
	/// </summary>
	private readonly Dictionary<IPanel, VisualElement> attachedPanels = new Dictionary<IPanel, VisualElement>();
	private readonly HashSet<VisualElement> scannedRoots = new HashSet<VisualElement>();
	/// <summary>
	/// Scratch lists reused by Scan, because entries cannot be removed from a collection while it
	/// is being enumerated.
	/// </summary>
	private readonly List<IPanel> stalePanels = new List<IPanel>();
	private readonly List<VisualElement> staleRoots = new List<VisualElement>();
	private float nextScan;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void Install()
	{
		// Phone builds never create the component, so none of the per-frame work exists there.
		if (!Wanted(UiScale.Phone))
			return;

		var lifecycle = new GameObject("desktop scroll wheel");
		DontDestroyOnLoad(lifecycle);
		lifecycle.AddComponent<DesktopScrollWheel>();
	}

	public static bool Wanted(bool phone)
	{
		return !phone;
	}

	public static bool Apply(ScrollView scroll)
	{
		if (scroll == null || !Wanted(UiScale.Phone))
			return false;
		// Only the untouched native value is replaced; any authored step, and any view already
		// raised to 108, is left as it is, so repeated calls do nothing.
		if (!Mathf.Approximately(scroll.mouseWheelScrollSize, UnityDefaultStep))
			return false;
		scroll.mouseWheelScrollSize = DefaultStep;
		return true;
	}

	public static int ApplyTree(VisualElement root)
	{
		if (root == null || !Wanted(UiScale.Phone))
			return 0;
		int applied = 0;
		// Visits every ScrollView under root and counts the ones changed from 18 to 108.
		root.Query<ScrollView>().ForEach(scroll =>
		{
			if (Apply(scroll))
				applied += 1;
		});
		return applied;
	}

	private void OnDestroy()
	{
		foreach (var tree in attachedPanels.Values)
		{
			if (tree != null)
				tree.UnregisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
		}
		attachedPanels.Clear();
		scannedRoots.Clear();
		stalePanels.Clear();
		staleRoots.Clear();
	}

	private void Update()
	{
		if (!Wanted(UiScale.Phone))
			return;

		// Unscaled time keeps the one-second interval even when the game's time scale is paused or
		// slowed.
		if (Time.unscaledTime < nextScan)
			return;
		nextScan = Time.unscaledTime + ScanSeconds;
		Scan();
	}

	internal void Scan()
	{
		if (!Wanted(UiScale.Phone))
			return;
		stalePanels.Clear();
		foreach (var entry in attachedPanels)
		{
			// A panel stays only while its stored tree still reports that same panel; otherwise
			// its handler is removed and the entry dropped.
			if (entry.Value != null && ReferenceEquals(entry.Value.panel, entry.Key))
				continue;
			stalePanels.Add(entry.Key);
		}
		foreach (var panel in stalePanels)
		{
			if (attachedPanels.TryGetValue(panel, out var tree) && tree != null)
				tree.UnregisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
			attachedPanels.Remove(panel);
		}

		staleRoots.Clear();
		foreach (var root in scannedRoots)
		{
			// Forgetting detached roots lets the same root be seeded again if it is attached
			// later.
			if (root == null || root.panel == null)
				staleRoots.Add(root);
		}
		foreach (var root in staleRoots)
			scannedRoots.Remove(root);

		var documents = FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
		for (int i = 0; i < documents.Length; i += 1)
		{
			// Documents owned by UiDepthClear are never scanned or hooked.
			if (UiDepthClear.Owns(documents[i]))
				continue;
			var document = documents[i];
			var root = document != null && document.isActiveAndEnabled
				? document.rootVisualElement
				: null;
			if (root?.panel != null && !attachedPanels.ContainsKey(root.panel))
				Attach(root.panel);
			// A root can exist and still be unseeded for one scan; leaving it unmarked lets the next
			// one-second pass seed authored wheel steps instead of silently stopping at the first root.
			if (root != null && scannedRoots.Add(root))
				ApplyTree(root);
		}
	}

	internal void Attach(IPanel panel)
	{
		if (panel == null || panel.visualTree == null || attachedPanels.ContainsKey(panel))
			return;
		var tree = panel.visualTree;
		attachedPanels[panel] = tree;
		// TrickleDown runs the handler on the way down to the target, before the ScrollView
		// handles the wheel itself, so the wider step applies to this same event.
		tree.RegisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
		ApplyTree(tree);
	}

	private static void OnWheel(WheelEvent evt)
	{
		if (!Wanted(UiScale.Phone))
			return;
		// Walks every ancestor rather than stopping at the first ScrollView, so nested views are
		// all widened.
		for (var walk = evt.target as VisualElement; walk != null; walk = walk.parent)
		{
			if (walk is ScrollView scroll)
				Apply(scroll);
		}
	}
}
