/*
 * Helps sortable grid headers: SetIndicator rewrites a label's trailing arrow to show the active
 * direction or a neutral marker, and WireClick keeps at most one tracked click handler per header
 * cell, in a weak table that does not keep cells alive.
 */
using System.Runtime.CompilerServices;
using UnityEngine.UIElements;

public static class LLGridSort
{
	public enum Dir { Asc, Desc }
	static readonly ConditionalWeakTable<VisualElement, EventCallback<ClickEvent>> ClickHandlers = new ConditionalWeakTable<VisualElement, EventCallback<ClickEvent>>();

	public static void SetIndicator(Label label, bool isActive, Dir dir)
	{
		if (label == null) return;
		// Stripping old markers stops repeated calls from stacking arrows: "Name ▲" becomes "Name
		// ▼".
		string baseText = label.text.TrimEnd(' ', '▲', '▼', '▾');
		string suffix = isActive
			? (dir == Dir.Asc ? "▲" : "▼")
			: "▾";
		label.text = baseText + " " + suffix;
		label.EnableInClassList("ll-grid__header-cell--active", isActive);
	}

	/// <summary>Wire a header cell to a click handler. If a handler is already attached (e.g. on re-push), it is replaced.</summary>
	public static void WireClick(VisualElement headerCell, EventCallback<ClickEvent> handler)
	{
		if (headerCell == null || handler == null) return;
		if (ClickHandlers.TryGetValue(headerCell, out var existing))
		{
			headerCell.UnregisterCallback(existing);
			ClickHandlers.Remove(headerCell);
		}
		ClickHandlers.Add(headerCell, handler);
		headerCell.RegisterCallback(handler);
	}
}
