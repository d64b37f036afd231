/*
 * Shows one notice at a time from a HudNoticeQueue as a faded card inside the safe area, moved so
 * it does not cover visible HUD buttons. A UI Toolkit timer runs every 33 ms, advances the queue
 * with real time, and calls Refresh, which rebuilds the icon, plain text and width only when the
 * notice, count or localization changes. Placement takes two steps: Resize pins the root to the
 * safe rectangle, and after layout PlaceBelowControls collects button rectangles under HudRoot and
 * searches for a free spot. Geometry, scroll and detach callbacks on the watched elements only
 * mark the placement stale, and the next Refresh redoes it.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
	/// <summary>Toasts and tips, below the status controls so they never sit over them.</summary>
	public sealed class HudToastView : System.IDisposable
	{
		/// <summary>
		/// Text-only cards are capped at this width and icon cards at IconNoticeMaxWidth; both are
		/// also held 16 px inside each side of the safe area.
		/// </summary>
		public const float MaxWidth = 320f;
		private const float IconNoticeMaxWidth = 400f;
		/// <summary>
		/// Fade durations in seconds, used by Opacity for the ramp in after a notice appears and
		/// the ramp out before it expires.
		/// </summary>
		public const float FadeIn = 0.15f;
		public const float FadeOut = 0.4f;

		public VisualElement Root { get; }
		/// <summary>
		/// While true, placement is skipped and Resize anchors the card 16 px above the bottom
		/// instead of near the top.
		/// </summary>
		public bool MenuOpen { get; set; }
		public VisualElement HudRoot
		{
			get => _hudRoot;
			set
			{
				if (_hudRoot == value) return;
				// Watches registered under the old root would keep invalidating placement, so they
				// are dropped before blockers are collected from the new root.
				ClearBlockerWatches();
				_hudRoot = value;
				InvalidatePlacement();
			}
		}
		public static float TextSize => UiScale.Phone ? 16f : 14f;

		private VisualElement _hudRoot;
		private readonly Label _text;
		private readonly VisualElement _card;
		private readonly VisualElement _noticeIcon;
		private readonly ScrollView _scroll;
		private readonly HudNoticeQueue _queue;
		private readonly IVisualElementScheduledItem _tick;
		/// <summary>
		/// World-space rectangles of visible buttons, rebuilt only when _blockersDirty is set.
		/// </summary>
		private readonly List<Rect> _blockers = new();
		/// <summary>
		/// Every element that has callbacks registered, so each one is registered once and can be
		/// unregistered on detach, root change or Dispose.
		/// </summary>
		private readonly HashSet<VisualElement> _blockerWatches = new();
		private readonly List<float> _xs = new();
		private readonly List<float> _ys = new();
		/// <summary>
		/// Created once so each sort in SearchPlacement reuses the same delegate; it reads
		/// _searchWidth and _searchCenterX, which must be set before sorting.
		/// </summary>
		private readonly System.Comparison<float> _compareX;
		private HudNoticeQueue.Notice _displayedNotice;
		private Rect _placedSafe;
		private Vector2 _placedSize;
		private bool _blockersDirty = true;
		private bool _placementValid;
		private bool _textDirty;
		private int _displayedCount;
		private string _resolvedText;
		private float _searchCenterX;
		private float _searchWidth;
		private float _previous;
		private float _safeWidth;
		private float _width;
		/// <summary>
		/// Starts at -1, which no real opacity equals, so the first SetOpacity always writes the
		/// style.
		/// </summary>
		private float _opacity = -1f;
		/// <summary>
		/// Seconds the current notice has been on screen; drives the fade-in and resets when the
		/// notice changes.
		/// </summary>
		private float _shownFor;

		public HudToastView(VisualElement root, HudNoticeQueue queue)
		{
			Root = root;
			_queue = queue;
			_compareX = CompareX;
			Root.AddToClassList("hud-root");
			Root.pickingMode = PickingMode.Ignore;

			_card = new VisualElement { name = "hud-toast", pickingMode = PickingMode.Ignore };
			_card.AddToClassList("hud-toast");
			Root.Add(_card);
			_card.style.display = DisplayStyle.None;
			// Placement is retried only on a real size change; a move alone would fire again each
			// time SearchPlacement sets left and top.
			_card.RegisterCallback<GeometryChangedEvent>(change =>
			{
				if (change.newRect.size != change.oldRect.size) PlaceBelowControls();
			});
			// One geometry event for every size and safe-area change.
			Root.RegisterCallback<GeometryChangedEvent>(SafeRectChanged);
			_text = new Label { name = "hud-toast-text", pickingMode = PickingMode.Ignore };
			_text.enableRichText = false;
			MenuTextStyles.SetFontSize(_text, TextSize, TextSize);
			_noticeIcon = new VisualElement { name = "hud-toast-icon", pickingMode = PickingMode.Ignore };
			_noticeIcon.AddToClassList("hud-toast-icon");
			_noticeIcon.style.display = DisplayStyle.None;
			_card.Add(_noticeIcon);
			_text.AddToClassList("hud-toast-text");
			// Adds the scroll view after the icon, so the icon comes first among the card's
			// children.
			_scroll = Scrolling(_card, _text);
			LocalizationManager.LocalizationChanged += InvalidateText;

			_previous = Time.realtimeSinceStartup;
			// Uses realtimeSinceStartup, so notices keep timing while game time is scaled or
			// paused.
			_tick = Root.schedule.Execute(() =>
			{
				float now = Time.realtimeSinceStartup;
				// Caps one step at 0.25 s, so after a 3 s stall the queue advances only 0.25 s
				// instead of expiring notices unseen.
				float delta = Mathf.Clamp(now - _previous, 0f, 0.25f);
				_previous = now;
				// While rewards are showing, the queue and the fade timer are frozen, and Refresh
				// hides the card.
				if (!MessageOrder.RewardsShowing)
				{
					_queue.Advance(delta);
					_shownFor += delta;
				}
				Refresh();
			}).Every(33);
			Refresh();
		}

		public void Refresh()
		{
			// Drops a tip the player has turned off before it can be shown.
			_queue.DiscardHiddenTip();
			HudNoticeQueue.Notice notice = MessageOrder.RewardsShowing ? null : _queue.Current;
			bool noticeChanged = notice != _displayedNotice;
			if (noticeChanged)
			{
				string icon = notice?.icon;
				list_of_resourcesDB resources = list_of_resourcesDB.instance;
				// Without a resources instance the icon is cleared, but the icon class and display
				// still follow the notice.
				AtlasIcon.Set(_noticeIcon, icon == null || resources == null ? null : resources.getCachedSpriteFromUi2Atlas(icon), false);
				_noticeIcon.style.display = icon == null ? DisplayStyle.None : DisplayStyle.Flex;
				_card.EnableInClassList("hud-toast--icon", icon != null);
			}
			int count = notice?.Count ?? 0;
			// The text is rebuilt on notice change, after a localization change, or when the count
			// of a repeated notice changes.
			if (noticeChanged || _textDirty || count != _displayedCount)
			{
				_textDirty = false;
				string resolved = notice?.resolve?.Invoke() ?? "";
				// Skips the regex work and the label update when the resolved string and count are
				// both unchanged.
				if (resolved != _resolvedText || count != _displayedCount)
				{
					_resolvedText = resolved;
					_displayedCount = count;
					// The Label renders plain text; notices are authored as rich text.
					string plain = Regex.Replace(resolved, @"<br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
					plain = Regex.Replace(plain, "<[^>]+>", "");
					// For example, "Item <b>saved</b><br>Done" with count 3 becomes "Item saved",
					// a newline, and "Done ×3".
					_text.text = count > 1 ? $"{plain} ×{count}" : plain;
				}
				// Runs after the icon class is set above, so the width uses the right cap and
				// padding for the new notice.
				FitWidth();
				_placementValid = false;
			}
			if (noticeChanged)
			{
				_displayedNotice = notice;
				_card.style.display = notice == null ? DisplayStyle.None : DisplayStyle.Flex;
				// A reused next notice must start from its own beginning.
				_scroll.scrollOffset = Vector2.zero;
				_shownFor = 0f;
				// A new notice may appear after the HUD has changed, so blockers are collected
				// again.
				_blockersDirty = true;
			}
			// The card fades out by itself as notice.Remaining falls toward zero; a null notice is
			// fully transparent.
			SetOpacity(notice == null ? 0f : Opacity(_shownFor, notice.Remaining));
			// Placement runs only while a notice shows and something has marked it stale.
			if (notice != null && !MenuOpen && (!_placementValid || _blockersDirty)) PlaceBelowControls();
		}

		private void InvalidateText() => _textDirty = true;

		private void SetOpacity(float value)
		{
			if (value == _opacity) return;
			_opacity = value;
			_card.style.opacity = value;
		}

		/// <summary>Forces the next update to rebuild blockers and find a new placement.</summary>
		public void InvalidatePlacement()
		{
			_blockersDirty = true;
			_placementValid = false;
		}

		/// <summary>Pins the tip to the safe area; the search applies after layout, once the card size is known.</summary>
		public void Resize(Rect safe)
		{
			// A resize invalidates resolved geometry even when the safe rectangle recurs.
			InvalidatePlacement();
			Root.style.left = safe.x;
			Root.style.top = safe.y;
			Root.style.width = safe.width;
			Root.style.height = safe.height;
			_safeWidth = safe.width;
			FitWidth();
			_card.style.left = StyleKeyword.Auto;
			_card.style.top = MenuOpen ? StyleKeyword.Auto : Mathf.Min(16f, safe.height / 2f);
			_card.style.bottom = MenuOpen ? 16f : StyleKeyword.Auto;
			_card.style.maxHeight = Mathf.Max(1f, safe.height - 32f);
		}

		/// <summary>
		/// Takes the smaller of the two ramps: at shown 0.075 s it gives 0.5, at remaining 0.2 s it
		/// gives 0.5, and well inside both it clamps to 1.
		/// </summary>
		public static float Opacity(float shown, float remaining)
			=> Mathf.Clamp01(Mathf.Min(shown / FadeIn, remaining / FadeOut));

		private void FitWidth()
		{
			bool compact = _card.ClassListContains("hud-toast--icon");
			float preferred = compact ? IconNoticeMaxWidth : MaxWidth;
			// Before Resize has set _safeWidth this is 1, so the card is 1 px wide.
			float safeMax = Mathf.Max(1f, _safeWidth - 32f), maxWidth = Mathf.Min(preferred, safeMax);
			// Size the card to its text instead of filling the whole maximum width. The measured
			// preferred width is intentionally uncapped; MaxWidth controls when the text wraps.
			Vector2 text = string.IsNullOrEmpty(_text.text)
				? Vector2.zero
				: _text.MeasureTextSize(_text.text, 0f, VisualElement.MeasureMode.Undefined, 0f,
					VisualElement.MeasureMode.Undefined);
			float preferredWidth = float.IsFinite(text.x) && text.x > 0f
				? Mathf.Ceil(text.x) + (compact ? 52f : 28f) : maxWidth;
			// The floor is 120 px unless the cap is smaller. With a 1000 px safe width and no
			// icon, 200 px of text gives 228, and 400 px of text is capped at 320.
			float width = Mathf.Clamp(preferredWidth, Mathf.Min(120f, maxWidth), maxWidth);
			// Placement is marked stale only when the width really changes.
			if (Mathf.Approximately(width, _width)) return;
			_width = width;
			_card.style.width = _width;
			_placementValid = false;
		}

		private void PlaceBelowControls()
		{
			if (MenuOpen || _hudRoot?.panel == null || _displayedNotice == null)
				return;
			Rect card = _card.worldBound;
			// Before layout the card has no usable height; the card's geometry callback calls this
			// again once it has a size.
			if (!float.IsFinite(card.height) || card.height <= 0f || _card.resolvedStyle.display == DisplayStyle.None)
				return;
			// worldBound can still hold the previous width until layout applies the new style
			// width, so the width FitWidth set is used.
			if (_width > 0f) card.width = _width;
			Rect safe = Root.worldBound;
			if (_blockersDirty)
			{
				_blockersDirty = false;
				_blockers.Clear();
				// Watching HudRoot's ancestry first means a change to any container above it also
				// marks the placement stale.
				WatchBlockerBranch(_hudRoot);
				// A hidden status container cannot occupy this safe-area root.
				if (Shown(_hudRoot.parent)) CollectBlockers(_hudRoot);
			}
			else if (_placementValid && _placedSafe.Equals(safe) && _placedSize.Equals(card.size))
				return;
			// Recorded so a later call with the same safe rectangle and card size returns early
			// unless blockers have changed.
			_placementValid = true;
			_placedSafe = safe;
			_placedSize = card.size;
			SearchPlacement(safe, card.size);
		}

		private static bool Shown(VisualElement element)
		{
			for (VisualElement current = element; current != null; current = current.parent)
				if (current.resolvedStyle.display == DisplayStyle.None
					|| current.resolvedStyle.visibility != Visibility.Visible)
					return false;
			return true;
		}

		/// <summary>Collects only interactive controls.</summary>
		private void CollectBlockers(VisualElement element)
		{
			// A hidden branch is watched but not descended into, so its buttons are collected when
			// it becomes visible and its geometry changes.
			if (element.resolvedStyle.display == DisplayStyle.None
				|| element.resolvedStyle.visibility != Visibility.Visible)
			{
				WatchBlockerBranch(element);
				return;
			}
			if (element is Button)
			{
				Rect button = element.worldBound;
				if (button.width > 0f && button.height > 0f) _blockers.Add(button);
				WatchBlockerBranch(element);
			}
			// Children of a button are visited too, so nested buttons also become blockers.
			for (int i = 0; i < element.hierarchy.childCount; i++) CollectBlockers(element.hierarchy[i]);
		}

		private void WatchBlockerBranch(VisualElement element)
		{
			// Stops at the first ancestor already in the set, so each element is registered once.
			for (VisualElement current = element; current != null && _blockerWatches.Add(current); current = current.parent)
				RegisterBlockerWatch(current);
		}

		private void RegisterBlockerWatch(VisualElement element)
		{
			element.RegisterCallback<GeometryChangedEvent>(BlockerGeometryChanged);
			element.RegisterCallback<DetachFromPanelEvent>(BlockerDetached);
			if (element is ScrollView scroll)
			{
				scroll.horizontalScroller.valueChanged += BlockerScrolled;
				scroll.verticalScroller.valueChanged += BlockerScrolled;
			}
		}

		private void UnregisterBlockerWatch(VisualElement element)
		{
			element.UnregisterCallback<GeometryChangedEvent>(BlockerGeometryChanged);
			element.UnregisterCallback<DetachFromPanelEvent>(BlockerDetached);
			if (element is ScrollView scroll)
			{
				scroll.horizontalScroller.valueChanged -= BlockerScrolled;
				scroll.verticalScroller.valueChanged -= BlockerScrolled;
			}
		}

		private void BlockerGeometryChanged(GeometryChangedEvent _) => InvalidatePlacement();
		private void BlockerScrolled(float _) => InvalidatePlacement();
		private void SafeRectChanged(GeometryChangedEvent _) => InvalidatePlacement();

		/// <summary>Rebuilds the blockers when a control leaves the tree, not only when sizes change.</summary>
		private void BlockerDetached(DetachFromPanelEvent change)
		{
			// Only the detached element's own watch is removed; its ancestors keep theirs.
			if (change.target is VisualElement element && _blockerWatches.Remove(element))
				UnregisterBlockerWatch(element);
			InvalidatePlacement();
		}

		private void ClearBlockerWatches()
		{
			foreach (VisualElement element in _blockerWatches)
				UnregisterBlockerWatch(element);
			_blockerWatches.Clear();
		}

		/// <summary>
		/// Orders x candidates by how far the card's center would be from the safe area's center.
		/// </summary>
		private int CompareX(float a, float b)
			=> Mathf.Abs(a + _searchWidth / 2f - _searchCenterX).CompareTo(
				Mathf.Abs(b + _searchWidth / 2f - _searchCenterX));

		/// <summary>First free spot in the safe area, preferring horizontal centering.</summary>
		private void SearchPlacement(Rect safe, Vector2 size)
		{
			_xs.Clear(); _ys.Clear();
			// Candidates are the centered x, the left margin, and beside or below each blocker
			// with an 8 px gap.
			_xs.Add(safe.center.x - size.x / 2f); _xs.Add(safe.xMin + 16f); _ys.Add(safe.yMin + 16f);
			foreach (Rect blocker in _blockers)
			{
				_xs.Add(blocker.xMax + 8f);
				_xs.Add(blocker.xMin - size.x - 8f);
				_ys.Add(blocker.yMax + 8f);
			}
			_searchWidth = size.x;
			_searchCenterX = safe.center.x;
			// Tries rows top to bottom and, in each row, positions nearest the center first. With
			// the safe area at x 0 to 800, a 200 px card and one blocker at x 250 to 350 and y 0
			// to 60, the centered x 300 at y 16 hits the blocker, so the card is placed at x 358.
			_ys.Sort();
			_xs.Sort(_compareX);
			foreach (float y in _ys)
				foreach (float x in _xs)
				{
					Rect candidate = new(x, y, size.x, size.y);
					// The top edge is not checked, because every y candidate is at or below the
					// top margin or a blocker. If no candidate fits, left and top keep their
					// earlier values.
					if (candidate.xMin < safe.xMin + 16f || candidate.xMax > safe.xMax - 16f
						|| candidate.yMax > safe.yMax - 16f || OverlapsControl(candidate)) continue;
					// Coordinates are relative to the safe-area root.
					_card.style.left = x - safe.xMin;
					_card.style.top = y - safe.yMin;
					return;
				}
		}

		/// <summary>Keeps a small margin between the toast and each control.</summary>
		private bool OverlapsControl(Rect candidate)
		{
			foreach (Rect blocker in _blockers)
				if (new Rect(blocker.x - 4f, blocker.y - 4f, blocker.width + 8f, blocker.height + 8f).Overlaps(candidate))
					return true;
			return false;
		}

		public static ScrollView Scrolling(VisualElement card, Label text)
		{
			ScrollView scroll = new ScrollView(ScrollViewMode.Vertical) { name = "hud-notice-scroll", focusable = false };
			scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
			scroll.AddToClassList("ll-scroll-v3-body");
			card.AddToClassList("ll-scroll-v3");

			// Letting the scroll view shrink to zero height lets the card's maxHeight limit it,
			// while the non-shrinking text overflows it and can be scrolled.
			scroll.style.flexShrink = 1;
			scroll.style.minHeight = 0;
			card.Add(scroll);
			scroll.Add(text);
			text.style.flexShrink = 0;

			// Sizes the scroll view to the wrapped text and shows the scroller only on overflow.
			void ApplyTextHeight()
			{
				float textHeight = text.layout.height;
				if (float.IsFinite(textHeight))
					scroll.style.height = Mathf.Ceil(textHeight);
				// The 0.5 px tolerance stops rounding in the layout from showing a scroller for
				// text that fits.
				bool overflow = text.layout.height > scroll.contentViewport.layout.height + 0.5f;
				// The card lets input through unless the text overflows, and only then can it be
				// scrolled by touch or mouse.
				PickingMode picking = overflow ? PickingMode.Position : PickingMode.Ignore;
				scroll.pickingMode = picking;
				scroll.contentViewport.pickingMode = picking;
				scroll.contentContainer.pickingMode = picking;
				scroll.verticalScrollerVisibility = overflow
					? ScrollerVisibility.AlwaysVisible : ScrollerVisibility.Hidden;
			}

			ApplyTextHeight();
			// Text, viewport and scroll view can each resize on their own, so the check reruns
			// after each one changes.
			scroll.RegisterCallback<GeometryChangedEvent>(_ => ApplyTextHeight());
			text.RegisterCallback<GeometryChangedEvent>(_ => ApplyTextHeight());
			scroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => ApplyTextHeight());
			return scroll;
		}

		public void Dispose()
		{
			// Pausing the timer stops Refresh from touching elements that are removed below.
			_tick.Pause();
			LocalizationManager.LocalizationChanged -= InvalidateText;
			ClearBlockerWatches();
			Root.UnregisterCallback<GeometryChangedEvent>(SafeRectChanged);
			// Removes the card and its children from the root.
			Root.Clear();
		}
	}
}
