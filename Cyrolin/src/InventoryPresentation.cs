/*
 * Styles inventory UI Toolkit elements in code. It places elements with fixed boxes, builds
 * header, footer, close and compare-switch controls from atlas sprites, and binds colors to
 * palette tokens that are reapplied when custom styles resolve. Palette bindings, close-button
 * panel settings, dpi and sprites are cached in weak tables keyed by element, panel, settings or
 * atlas. Close buttons are sized to a touch minimum from the panel's pixel scale, and
 * BindFlowClose keeps one in flow, re-running that sizing when its inputs change and reserving
 * space in its header row. Pointer and focus callbacks toggle state classes, and RefreshClose
 * clears inline colors so stylesheets can style those states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UIElements;

/// <summary>
/// Holds only static helpers; all shared state lives in the weak tables near the end.
/// </summary>
public static class InventoryPresentation
{
	/// <summary>
	/// Marker class that IsPilot looks for on an element or its ancestors; SelectTile returns false
	/// for tiles outside such a subtree.
	/// </summary>
	public const string ClassName = "inventory-pilot";
	public const float MinimumTouchPixels = 52f;
	/// <summary>
	/// Close glyph side in layout units; LayoutCompareSwitch also multiplies it by unit to get the
	/// track height.
	/// </summary>
	public const float CloseGlyphSize = 24f;
	/// <summary>
	/// CloseClass marks a button as already wired, so LayoutClose registers its pointer and focus
	/// callbacks only once; the three state classes below are toggled by those callbacks for
	/// stylesheets to match.
	/// </summary>
	const string CloseClass = "inventory-close";
	const string CloseHover = "inventory-close--hover";
	const string ClosePressed = "inventory-close--pressed";
	const string CloseFocus = "inventory-close--focus";

	/// <summary>
	/// Walks the whole subtree depth first and re-runs every stored palette update, so call it
	/// after palette tokens change; elements with no bindings are passed over.
	/// </summary>
	internal static void RefreshPaletteBindings(VisualElement root)
	{
		if (PaletteUpdates.TryGetValue(root, out var bindings))
			bindings.Refresh();
		foreach (VisualElement child in root.Children()) RefreshPaletteBindings(child);
	}
	/// <summary>
	/// Stores apply under channel, replacing any earlier update for that channel on this element,
	/// so each element keeps at most one color source per channel. Once custom styles have
	/// resolved, the color comes from UiPalette at once; before that, an attached element takes an
	/// initial color from the nearest element, starting with itself, whose custom style defines the
	/// token.
	/// </summary>
	internal static void BindPalette(
		VisualElement element, string channel, string token, Action<Color> apply)
	{
		// GetValue creates the bindings on first use, which also registers the style-resolved and
		// geometry callbacks that later set Resolved.
		var bindings = PaletteUpdates.GetValue(element, source => new PaletteBindings(source));
		Action update = () =>
		{
			// If UiPalette has no color for the token, apply is not called and the element keeps
			// its previous color.
			if (UiPalette.TryGet(element, token, out var color))
				apply(color);
		};
		bindings.Updates[channel] = update;
		if (bindings.Resolved)
		{
			update();
			return;
		}
		// A detached element has no resolved custom styles to read; its update runs later from the
		// PaletteBindings callbacks.
		if (element.panel == null)
			return;
		var property = new CustomStyleProperty<Color>(token);
		// Starts at the element itself, so a token set on the element wins over one on an
		// ancestor; if no element defines it, nothing is applied now.
		for (VisualElement e = element; e != null; e = e.parent)
		{
			if (!e.customStyle.TryGetValue(property, out Color color))
				continue;
			apply(color);
			break;
		}
	}
	/// <summary>
	/// Removes the channel's bound update first; otherwise a later Refresh would overwrite the
	/// fixed color with the token color. Other channels on the element stay bound.
	/// </summary>
	internal static void FixedPalette(VisualElement element, string channel, Color color)
	{
		if (PaletteUpdates.TryGetValue(element, out var bindings))
			bindings.Updates.Remove(channel);
		ApplyPalette(element, channel, color);
	}
	/// <summary>
	/// When alpha is given, it replaces the token color's alpha on every apply. For example, alpha
	/// 0.5 turns an opaque token into 50% opacity, and the override is reapplied on each refresh
	/// because it is captured in the closure.
	/// </summary>
	internal static void Palette(VisualElement element, string channel, string token, float? alpha = null)
	{
		BindPalette(element, channel, token, color =>
		{
			if (alpha.HasValue) color.a = alpha.Value;
			ApplyPalette(element, channel, color);
		});
	}
	/// <summary>
	/// Maps a channel name to inline style properties. "border" sets all four sides, and an unknown
	/// channel name changes nothing.
	/// </summary>
	static void ApplyPalette(VisualElement element, string channel, Color color)
	{
		switch (channel)
		{
			case "text": element.style.color = color; break;
			case "background": element.style.backgroundColor = color; break;
			case "top": element.style.borderTopColor = color; break;
			case "bottom": element.style.borderBottomColor = color; break;
			case "border": element.style.borderLeftColor = element.style.borderRightColor =
				element.style.borderBottomColor = element.style.borderTopColor = color; break;
		}
	}
	static string L(string key, string fallback)
	{
		return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
	}
	/// <summary>
	/// True when the element or any ancestor carries ClassName; a null element gives false.
	/// </summary>
	public static bool IsPilot(VisualElement element)
	{
		for (VisualElement e = element; e != null; e = e.parent)
			if (e.ClassListContains(ClassName)) return true;
		return false;
	}
	public static void RefreshFor(VisualElement element)
	{
	}
	/// <summary>
	/// Returns false only when the tile is outside a pilot subtree. True means the tile was
	/// handled, including when its state already matched and nothing changed. The marker, found by
	/// class inside the tile, is shown only while the tile is selected.
	/// </summary>
	internal static bool SelectTile(VisualElement tile, bool selected)
	{
		if (!IsPilot(tile)) return false;
		if (tile.ClassListContains("is-selected") == selected) return true;
		tile.EnableInClassList("is-selected", selected);
		var marker = tile.Q<VisualElement>(null, "items-inventory-tile-marker");
		if (marker != null) marker.style.display = selected ? DisplayStyle.Flex : DisplayStyle.None;
		return true;
	}
	/// <summary>
	/// Hide and Show set inline display and ignore null, so callers can pass optional query results
	/// directly.
	/// </summary>
	static void Hide(VisualElement e)
	{
		if (e != null) e.style.display = DisplayStyle.None;
	}
	static void Show(VisualElement e)
	{
		if (e != null) e.style.display = DisplayStyle.Flex;
	}
	/// <summary>
	/// Looks up "inventory_pilot_" plus name in the cached atlas. If the resource database or the
	/// sprite is missing, the background is left unchanged rather than cleared.
	/// </summary>
	public static void Sprite(VisualElement e, string name)
	{
		if (e == null) return;
		var resources = list_of_resourcesDB.instance;
		var atlas = resources != null ? resources.getCachedSpriteFromUi2Atlas("inventory_pilot_" + name) : null;
		if (atlas != null) e.style.backgroundImage = new StyleBackground(atlas);
	}
	/// <summary>
	/// Sets a fixed size, with a negative width or height clamped to 0, and clears min/max limits,
	/// shrink and margins so flex layout cannot resize the element. With positioned true it also
	/// pins the top-left corner absolutely at x,y and releases right and bottom; with false the
	/// element stays in flow.
	/// </summary>
	public static void Box(VisualElement e, float x, float y, float w, float h, bool positioned = true)
	{
		if (e == null) return;
		if (positioned)
		{
			e.style.position = Position.Absolute;
			e.style.left = x; e.style.top = y;
			e.style.right = e.style.bottom = StyleKeyword.Auto;
		}
		e.style.width = Mathf.Max(0, w);
		e.style.height = Mathf.Max(0, h);
		e.style.minWidth = 0;
		e.style.minHeight = 0;
		e.style.maxWidth = StyleKeyword.None;
		e.style.maxHeight = StyleKeyword.None;
		e.style.flexShrink = 0;
		e.style.marginTop = e.style.marginBottom = e.style.marginLeft = e.style.marginRight = 0;
	}
	/// <summary>
	/// Turns a button into a bare header control. Inline border, padding, text, background and
	/// radius are cleared, every existing child is hidden, and two reused children are drawn
	/// instead. unit scales all design sizes.
	/// </summary>
	public static void LayoutHeaderControl(Button button, float x, float y, float width, float height,
		string sprite, float unit, bool framed = true)
	{
		if (button == null) return;
		Box(button, x, y, width, height);
		button.style.borderTopWidth = button.style.borderBottomWidth = 0;
		button.style.borderLeftWidth = button.style.borderRightWidth = 0;
		button.text = "";
		button.style.paddingLeft = button.style.paddingRight = 0;
		button.style.paddingTop = button.style.paddingBottom = 0;
		button.style.backgroundImage = StyleKeyword.None;
		button.style.backgroundColor = Color.clear;
		button.style.borderTopLeftRadius = button.style.borderTopRightRadius = 0;
		button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = 0;
		button.style.overflow = Overflow.Hidden;
		foreach (VisualElement child in button.Children()) Hide(child);
		// The chrome is inset 3 units on each side; for example, a 60x40 button at unit 1 gets a
		// 54x34 chrome at (3,3).
		float inset = 3 * unit;
		if (framed)
		{
			// Queried by name before creating, so repeated layouts reuse one chrome element.
			// Inserting it at index 0 keeps it behind the glyph, which is added at the end.
			var chrome = button.Q("Inventory/ControlChrome") ?? new VisualElement
			{ name = "Inventory/ControlChrome", pickingMode = PickingMode.Ignore };
			if (chrome.parent == null) button.Insert(0, chrome);
			Show(chrome);
			Box(chrome, inset, inset, width - inset * 2, height - inset * 2);
			Sprite(chrome, "button");
			chrome.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
			// Nine-slice with 12-pixel borders drawn at half scale times unit.
			chrome.style.unitySliceScale = 0.5f * unit;
			chrome.style.unitySliceLeft = chrome.style.unitySliceRight = chrome.style.unitySliceTop = chrome.style.unitySliceBottom = 12;
		}
		var glyph = button.Q("Inventory/ControlSymbol") ?? new VisualElement
		{ name = "Inventory/ControlSymbol", pickingMode = PickingMode.Ignore };
		if (glyph.parent == null) button.Add(glyph);
		// The glyph side is 20 units when framed or 32 when not, capped at the smaller button side
		// minus 10 units. For example, a framed 40x40 button at unit 1 gives min(20, 30) = 20,
		// centered at (10,10).
		float size = Mathf.Min((framed ? 20 : 32) * unit, Mathf.Min(width, height) - 10 * unit);
		Show(glyph);
		Box(glyph, (width - size) / 2f, (height - size) / 2f, size, size);
		Sprite(glyph, sprite);
		glyph.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
		glyph.style.unitySliceLeft = glyph.style.unitySliceRight = glyph.style.unitySliceTop = glyph.style.unitySliceBottom = 0;
	}
	/// <summary>
	/// Stores a dpi for this settings object; LayoutCloseInPanel reads it when called with a
	/// negative dpi for a panel that uses these settings. A null settings is ignored.
	/// </summary>
	public static void SetCloseDensity(PanelSettings settings, float dpi)
	{
		if (settings == null) return;
		CloseProfiles.GetOrCreateValue(settings).Dpi = dpi;
	}
	// Returns the minimum close-button CSS side used by the layout, in the same space as CloseGlyphSize.
	public static float LayoutCloseInPanel(Button button, float dpi = -1f, float minimum = 52f,
		bool reservePixels = false)
	{
		// panelScale stays 0 when the button has no panel or no PanelSettings is found for its
		// panel.
		float panelScale = 0;
		if (button?.panel != null)
		{
			// Finds a panel's PanelSettings by scanning every UIDocument, inactive ones included,
			// for one whose root is on this panel, and caches the result in ClosePanels. If none
			// matches, Settings stays null and the scan repeats on the next call.
			var registration = ClosePanels.GetOrCreateValue(button.panel);
			if (registration.Settings == null)
			{
				foreach (UIDocument source in UnityEngine.Object.FindObjectsByType<UIDocument>(
					FindObjectsInactive.Include, FindObjectsSortMode.None))
				{
					var sourceRoot = source.rootVisualElement;
					if (sourceRoot == null || sourceRoot.panel != button.panel) continue;
					registration.Settings = source.panelSettings;
					break;
				}
			}
			var settings = registration.Settings;
			if (settings != null)
			{
				// unitRatio compares the parent's world scale with the panel root's and takes the
				// smaller axis. A parent scaled to 0.5 under a root at 1 therefore halves the
				// effective scale, and the 1E-4 floor avoids division by zero.
				var parentScale = button.parent == null ? Vector3.one : button.parent.worldTransform.lossyScale;
				var root = button.panel.visualTree.worldTransform.lossyScale;
				float unitRatio = Mathf.Min(Mathf.Abs(parentScale.x) / Mathf.Max(1E-4f, Mathf.Abs(root.x)),
					Mathf.Abs(parentScale.y) / Mathf.Max(1E-4f, Mathf.Abs(root.y)));
				// Constant-pixel-size panels use the settings scale, and other modes use the
				// panel's scaled pixels per point. For example, settings.scale 2 and unitRatio 0.5
				// give panelScale 1.
				panelScale = (settings.scaleMode == PanelScaleMode.ConstantPixelSize
					? settings.scale : button.panel.scaledPixelsPerPoint) * unitRatio;
				if (dpi < 0) dpi = CloseProfiles.GetOrCreateValue(settings).Dpi;
			}
		}
		// The fallback dpi is the screen dpi on phones and 0 elsewhere. Non-finite or negative
		// values then become 0.
		if (dpi < 0) dpi = UiScale.Phone ? Screen.dpi : 0;
		if (!float.IsFinite(dpi) || dpi < 0) dpi = 0;
		panelScale = PanelScaleControl.CloseLayoutPixels(button, panelScale);
		float side = LayoutClose(button, panelScale, dpi, minimum);
		// With reservePixels, the side is rounded up to cover a whole number of device pixels. At
		// panelScale 1.5, side 52 is 78 pixels and stays 52; at 1.3 it is ceil(67.6) = 68 pixels,
		// so side becomes 68/1.3 ≈ 52.31. That value is also written as the button's min width and
		// height.
		if (button != null && reservePixels && panelScale > 0)
		{
			float minimumSide = Mathf.Ceil(side * panelScale);
			side = Mathf.Max(side, minimumSide / panelScale);
			button.style.minWidth = button.style.minHeight = side;
		}
		return side;
	}
	/// <summary>
	/// Caches the close sprite per atlas object, so the name lookup repeats only until the sprite
	/// is found. If the atlas or the sprite is missing, the glyph keeps whatever background it had.
	/// </summary>
	static void CloseSprite(VisualElement glyph)
	{
		var resources = list_of_resourcesDB.instance;
		var atlas = resources != null ? resources.ui2_atlas : null;
		if (atlas == null)
			return;
		var art = CloseSprites.GetOrCreateValue(atlas);
		if (art.Glyph == null)
			art.Glyph = resources.getCachedSpriteFromUi2Atlas("inventory_pilot_close");
		if (art.Glyph != null)
			glyph.style.backgroundImage = new StyleBackground(art.Glyph);
	}
	/// <summary>
	/// Keeps a close button in normal flow and resizes it whenever its inputs change. It also grows
	/// the header row, or the button's parent, to at least the button's size. The flow class makes
	/// a second call on the same button do nothing, so the header and minimum from the first call
	/// stay in effect.
	/// </summary>
	public static void BindFlowClose(Button button, VisualElement header = null, float minimum = 52f)
	{
		if (button == null || button.ClassListContains("inventory-close--flow")) return;
		button.AddToClassList("inventory-close--flow");
		// reserved is the row currently enlarged; previousMinimum and previousWidth hold that
		// row's own inline min sizes so they can be restored when the row changes or the button is
		// hidden.
		VisualElement reserved = null;
		StyleLength previousMinimum = StyleKeyword.Null;
		StyleLength previousWidth = StyleKeyword.Null;
		// Snapshot of everything the sizing depends on; Sync compares tuples and skips all work
		// when nothing changed since its last run.
		var lastInputs = default((IPanel panel, Vector3 parentScale, float scale, float side,
			DisplayStyle display, VisualElement anchor));
		void Sync()
		{
			// Scales are read from the panel and the parent, so Sync does nothing until both
			// exist. lastInputs stays untouched in that case, so the first attached run is not
			// skipped.
			if (button.panel == null || button.parent == null) return;
			PanelScaleTargets.TryClosePixels(button, out float panelScale);
			var parentScale = button.parent.worldTransform;
			var inputs = (button.panel, parentScale.lossyScale, button.panel.scaledPixelsPerPoint,
				panelScale, button.resolvedStyle.display, header ?? button.parent);
			if (inputs == lastInputs) return;
			lastInputs = inputs;
			// Passing -1 makes LayoutCloseInPanel use the dpi stored for the panel's settings, and
			// true reserves whole device pixels as the button's min size.
			float side = LayoutCloseInPanel(button, -1f, minimum, true);
			button.style.position = Position.Relative;
			button.style.left = button.style.right = button.style.top = button.style.bottom = StyleKeyword.Auto;
			button.style.marginLeft = button.style.marginRight = button.style.marginTop = button.style.marginBottom = 0;
			var row = header ?? button.parent;
			// When the row changes, the old row gets its saved min sizes back before the new row's
			// current values are saved for later restoring.
			if (row != reserved)
			{
				if (reserved != null)
				{
					reserved.style.minHeight = previousMinimum;
					reserved.style.minWidth = previousWidth;
				}
				reserved = row;
				if (reserved != null)
				{
					previousMinimum = reserved.style.minHeight;
					previousWidth = reserved.style.minWidth;
				}
			}
			if (reserved != null)
			{
				bool visible = button.resolvedStyle.display != DisplayStyle.None;
				// Takes the larger of the computed side and the button's inline min size, which
				// LayoutCloseInPanel has just set. A hidden button restores the row's saved values
				// instead.
				float reservedSide = Mathf.Max(side, button.style.minHeight.value.value);
				float reservedWidth = Mathf.Max(side, button.style.minWidth.value.value);
				reserved.style.minHeight = visible ? reservedSide : previousMinimum;
				reserved.style.minWidth = visible ? reservedWidth : previousWidth;
				// For an info header, the first inv-info-rail element under the header's parent
				// gets top padding of 72 or side plus 16, whichever is larger; for example, side
				// 64 gives 80. Hiding the button clears that padding back to the stylesheet value.
				if (reserved.ClassListContains("inv-info-head"))
				{
					var rail = reserved.parent?.Q<VisualElement>(
						null, "inv-info-rail");
					if (rail != null)
						rail.style.paddingTop = visible
							? new StyleLength(Mathf.Max(72, reservedSide + 16))
							: StyleKeyword.Null;
				}
			}
		}
		// Sync runs on geometry changes, on attach, and from a scheduled item that Every(0)
		// repeats each scheduler tick; the tuple check keeps the repeated runs cheap.
		button.RegisterCallback<GeometryChangedEvent>(evt => Sync());
		button.RegisterCallback<AttachToPanelEvent>(evt => Sync());
		var sync = button.schedule.Execute(Sync).Every(0);
		// On attach, the static VisibilityChanged handler is removed before it is added, so it is
		// not subscribed twice. Polling is paused while KeptWindow reports the button hidden.
		button.RegisterCallback<AttachToPanelEvent>(evt =>
		{
			KeptWindow.VisibilityChanged -= OnVisibilityChanged;
			KeptWindow.VisibilityChanged += OnVisibilityChanged;
			if (KeptWindow.IsHidden(button)) sync.Pause();
			else sync.Resume();
		});
		button.RegisterCallback<DetachFromPanelEvent>(evt => KeptWindow.VisibilityChanged -= OnVisibilityChanged);
		// Makes the same subscription for a button that is already on a panel when bound, since it
		// will not receive a new attach event.
		if (button.panel != null)
		{
			KeptWindow.VisibilityChanged -= OnVisibilityChanged;
			KeptWindow.VisibilityChanged += OnVisibilityChanged;
			if (KeptWindow.IsHidden(button)) sync.Pause();
			else sync.Resume();
		}
		// Runs once immediately so that an attached button is sized without waiting for an event.
		Sync();
		// Reacts only when the changed root is the button or contains it. Becoming visible resumes
		// polling and syncs at once; being hidden pauses polling.
		void OnVisibilityChanged(VisualElement root, bool visible)
		{
			if (root == null || (root != button && !root.Contains(button))) return;
			if (visible)
			{
				sync.Resume();
				Sync();
			}
			else sync.Pause();
		}
	}
	/// <summary>
	/// A scale that is not positive, including NaN, gives MinimumTouchPixels. Otherwise the
	/// 52-pixel target is converted to layout units, rounded up and never allowed below 52. For
	/// example, 2 pixels per unit gives max(52, 26) = 52, while 0.5 gives 104.
	/// </summary>
	internal static float TouchTargetSize(float pixelsPerUnit)
	{
		return !(pixelsPerUnit > 0) ? MinimumTouchPixels
			: Mathf.Max(MinimumTouchPixels, Mathf.Ceil(MinimumTouchPixels / pixelsPerUnit));
	}
	/// <summary>
	/// Applies the touch minimum to the Buttons the query finds in the scope. It does nothing for a
	/// detached scope or a zero scale, and it writes only values that differ.
	/// </summary>
	internal static void SizeTouchButtons(VisualElement scope)
	{
		float scale = scope?.panel?.scaledPixelsPerPoint ?? 0f;
		if (scale <= 0) return;
		float side = TouchTargetSize(scale);
		scope.Query<Button>().ForEach(b =>
		{
			if (b.style.minWidth.value.value != side) b.style.minWidth = side;
			if (b.style.minHeight.value.value != side) b.style.minHeight = side;
		});
	}
	/// <summary>
	/// Sizes the button as an unpositioned square of max(minimum, touch target), so it stays where
	/// flow puts it; for example, minimum 52 at panelScale 0.5 gives 104. Returns 0 for a null
	/// button.
	/// </summary>
	public static float LayoutClose(Button button, float panelScale, float dpi, float minimum = 52f)
	{
		if (button == null) return 0;
		PanelScaleTargets.SetDensityPixels(button, 0);
		panelScale = PanelScaleControl.CloseLayoutPixels(button, panelScale);
		float side = Mathf.Max(minimum, TouchTargetSize(panelScale));
		Box(button, 0, 0, side, side, false);
		button.text = "";
		button.style.paddingLeft = button.style.paddingRight = 0;
		button.style.paddingTop = button.style.paddingBottom = 0;
		button.style.borderTopWidth = button.style.borderBottomWidth = button.style.borderLeftWidth = button.style.borderRightWidth = 1;
		button.style.borderTopLeftRadius = button.style.borderTopRightRadius = button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = 0;
		button.style.backgroundImage = StyleKeyword.None;
		button.style.opacity = 1;
		button.style.justifyContent = Justify.Center;
		button.style.alignItems = Align.Center;
		// Every existing child is hidden, and one reused glyph, found by name, is shown centered
		// at CloseGlyphSize.
		foreach (VisualElement child in button.Children()) Hide(child);
		var glyph = button.Q("Inventory/CloseGlyph") ?? new VisualElement
		{ name = "Inventory/CloseGlyph", pickingMode = PickingMode.Ignore };
		if (glyph.parent == null) button.Add(glyph);
		Show(glyph);
		CloseSprite(glyph);
		Box(glyph, 0, 0, CloseGlyphSize, CloseGlyphSize, false);
		glyph.style.position = Position.Relative;
		glyph.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
		// The class works as a wired flag, so repeated layouts do not stack duplicate callbacks.
		// The pointer callbacks use TrickleDown, so the button sees these events during the
		// trickle-down phase, before the target child does.
		if (!button.ClassListContains(CloseClass))
		{
			button.AddToClassList(CloseClass);
			button.RegisterCallback<PointerEnterEvent>(CloseEnter, TrickleDown.TrickleDown);
			button.RegisterCallback<PointerLeaveEvent>(CloseLeave, TrickleDown.TrickleDown);
			button.RegisterCallback<PointerDownEvent>(CloseDown, TrickleDown.TrickleDown);
			button.RegisterCallback<PointerUpEvent>(CloseUp, TrickleDown.TrickleDown);
			button.RegisterCallback<PointerCaptureOutEvent>(CloseCaptureOut);
			button.RegisterCallback<ClickEvent>(CloseClick);
			button.RegisterCallback<FocusEvent>(CloseFocusIn);
			button.RegisterCallback<BlurEvent>(CloseFocusOut);
		}
		RefreshClose(button);
		return side;
	}
	/// <summary>
	/// Disabling also drops hover and pressed so that a re-enabled button does not come back
	/// looking pressed; focus is left as it is.
	/// </summary>
	public static void SetCloseEnabled(Button button, bool enabled)
	{
		if (button == null) return;
		button.SetEnabled(enabled);
		if (!enabled)
		{
			button.RemoveFromClassList(CloseHover);
			button.RemoveFromClassList(ClosePressed);
		}
		RefreshClose(button);
	}
	/// <summary>
	/// A state is turned on only while the button is enabled in the hierarchy, so hover and press
	/// are ignored on disabled buttons. Turning a state off always applies.
	/// </summary>
	static void CloseState(EventBase evt, string state, bool on)
	{
		if (!(evt.currentTarget is Button button)) return;
		button.EnableInClassList(state, on && button.enabledInHierarchy);
		RefreshClose(button);
	}
	static void CloseEnter(PointerEnterEvent evt) => CloseState(evt, CloseHover, true);
	static void CloseLeave(PointerLeaveEvent evt)
	{
		CloseState(evt, ClosePressed, false);
		CloseState(evt, CloseHover, false);
	}
	/// <summary>
	/// Pressed is set only when evt.button equals the left mouse button; any other button clears
	/// it.
	/// </summary>
	static void CloseDown(PointerDownEvent evt) =>
		CloseState(evt, ClosePressed, evt.button == (int)MouseButton.LeftMouse);
	/// <summary>
	/// Non-mouse pointers also drop hover on release, while a mouse keeps hover until it leaves.
	/// </summary>
	static void CloseUp(PointerUpEvent evt)
	{
		CloseState(evt, ClosePressed, false);
		if (evt.pointerType != PointerType.mouse) CloseState(evt, CloseHover, false);
	}
	/// <summary>
	/// Losing pointer capture during a press clears pressed, so the button does not stay pressed
	/// when the up event never reaches it.
	/// </summary>
	static void CloseCaptureOut(PointerCaptureOutEvent evt) => CloseState(evt, ClosePressed, false);
	static void CloseClick(ClickEvent evt)
	{
		CloseState(evt, ClosePressed, false);
		CloseState(evt, CloseHover, false);
	}
	static void CloseFocusIn(FocusEvent evt) => CloseState(evt, CloseFocus, true);
	static void CloseFocusOut(BlurEvent evt) => CloseState(evt, CloseFocus, false);
	/// <summary>
	/// Clears inline background and border colors so that stylesheet rules on the state classes
	/// apply, and dims only the glyph to 40% when the button is disabled.
	/// </summary>
	static void RefreshClose(Button button)
	{
		bool enabled = button.enabledInHierarchy;
		button.style.backgroundColor = StyleKeyword.Null;
		button.style.borderLeftColor = button.style.borderRightColor =
			button.style.borderTopColor = button.style.borderBottomColor = StyleKeyword.Null;
		var glyph = button.Q("Inventory/CloseGlyph");
		if (glyph != null) glyph.style.opacity = enabled ? 1 : 0.4f;
	}
	/// <summary>
	/// The footer is 48 units high in the short layout and 34 otherwise, and FooterTop leaves a
	/// bottom gap of 9 or 14 units. For example, height 600 at unit 1 in the normal layout gives
	/// 600 - 34 - 14 = 552.
	/// </summary>
	internal static float FooterHeight(bool shortLayout, float unit) => (shortLayout ? 48 : 34) * unit;
	internal static float FooterTop(float height, bool shortLayout, float unit) => height -
		FooterHeight(shortLayout, unit) - (shortLayout ? 9 : 14) * unit;
	internal static void FooterButton(Button button, float x, float y, float width, float height,
		float unit, bool shortLayout)
	{
		Box(button, x, y, width, height);
		button.style.paddingLeft = button.style.paddingRight = 0;
		button.style.paddingTop = button.style.paddingBottom = 0;
		button.style.borderTopWidth = button.style.borderBottomWidth = 0;
		button.style.borderLeftWidth = button.style.borderRightWidth = 0;
		button.style.borderTopLeftRadius = button.style.borderTopRightRadius = 0;
		button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = 0;
		// Only the equip action is primary. It gets the shared main-button classes, and its inline
		// background and border widths are cleared so those classes style it. Every other footer
		// button gets the sliced button sprite and its fill state.
		bool primary = button.name == "Items/Description/Action/equip";
		button.AddToClassList("inventory-footer");
		button.EnableInClassList("inventory-footer--primary", primary);
		button.style.backgroundColor = Color.clear;
		// Text color and tint fall back to stylesheet values, and the font size is
		// Typography.Footer scaled by unit; for example, the short layout at unit 1.5 gives 16 *
		// 1.5 = 24.
		button.style.color = StyleKeyword.Null;
		button.style.unityBackgroundImageTintColor = StyleKeyword.Null;
		MenuTextStyles.SetFontSize(
			button, InventoryPresentation.Typography.Footer(shortLayout) * unit);
		button.style.unityFontStyleAndWeight = FontStyle.Normal;
		button.style.whiteSpace = WhiteSpace.Normal;
		button.style.backgroundImage = StyleKeyword.None;
		if (primary)
		{
			button.AddToClassList("ll-btn");
			button.AddToClassList("ll-v3-button");
			button.AddToClassList("ll-btn-main");
			button.style.backgroundColor = StyleKeyword.Null;
			button.style.borderTopWidth = button.style.borderBottomWidth =
				button.style.borderLeftWidth = button.style.borderRightWidth = StyleKeyword.Null;
		}
		else
		{
			Sprite(button, "button");
			button.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
			button.style.unitySliceScale = 0.5f * unit;
			button.style.unitySliceLeft = button.style.unitySliceRight = button.style.unitySliceTop = button.style.unitySliceBottom = 12;
			button.style.unityTextAlign = TextAnchor.MiddleCenter;
			InventoryButtonFill.ApplyState(button, false, unit);
		}
	}
	/// <summary>
	/// Draws a 1-pixel square border in one color with no background image.
	/// </summary>
	static void ThinChrome(VisualElement e, Color color)
	{
		e.style.backgroundImage = StyleKeyword.None;
		e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = 1;
		e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = color;
		e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = 0;
	}
	/// <summary>
	/// Narrows the vertical scroller to 6 units, hides its arrow buttons, and colors the track and
	/// dragger from palette tokens. Every scroller descendant is capped at the same width and loses
	/// its background image.
	/// </summary>
	internal static void SlimScroll(ScrollView scroll, float unit = 1f)
	{
		if (scroll == null) return;
		DesktopScrollWheel.Apply(scroll);
		var scroller = scroll.verticalScroller;
		scroller.style.width = scroller.style.minWidth = scroller.style.maxWidth = 6 * unit;
		Palette(scroller, "background", "--ui-scrollbar-track");
		scroller.style.borderLeftWidth = scroller.style.borderRightWidth =
			scroller.style.borderTopWidth = scroller.style.borderBottomWidth = 0;
		scroller.style.right = 0;
		scroller.style.marginLeft = scroller.style.marginRight = 0;
		scroller.lowButton.style.display = scroller.highButton.style.display = DisplayStyle.None;
		scroller.Query<VisualElement>().ForEach(e =>
		{
			e.style.minWidth = 0;
			e.style.maxWidth = 6 * unit;
			e.style.backgroundImage = StyleKeyword.None;
		});
		var thumb = scroller.Q(null, "unity-base-slider__dragger");
		if (thumb != null)
		{
			thumb.style.width = 6 * unit;
			Palette(thumb, "background", "--ui-scrollbar-thumb");
			thumb.style.borderLeftWidth = thumb.style.borderRightWidth =
				thumb.style.borderTopWidth = thumb.style.borderBottomWidth = 0;
		}
	}
	/// <summary>
	/// True when the element or any ancestor has the short-layout class.
	/// </summary>
	static bool IsShort(VisualElement element)
	{
		for (VisualElement e = element; e != null; e = e.parent)
			if (e.ClassListContains("inventory-pilot-short")) return true;
		return false;
	}
	/// <summary>
	/// Builds the track and thumb once, adding them through the toggle's hierarchy, and reuses them
	/// by name on later calls. The label gets the width minus 48 units, while the input and the
	/// track take the last 42 units. For example, width 300 at unit 1 gives a 252-wide label and a
	/// track at x 258.
	/// </summary>
	public static void LayoutCompareSwitch(Toggle toggle, Vector2 size, float unit)
	{
		float width = size.x;
		float height = size.y;
		var track = toggle.Q("Inventory/Compare/Track");
		if (track == null)
		{
			track = new VisualElement { name = "Inventory/Compare/Track", pickingMode = PickingMode.Ignore };
			track.Add(new VisualElement { name = "Inventory/Compare/Thumb", pickingMode = PickingMode.Ignore });
			toggle.hierarchy.Add(track);
		}
		var thumb = track.Q("Inventory/Compare/Thumb");
		toggle.style.flexDirection = FlexDirection.Row;
		toggle.style.alignItems = Align.Center;
		var label = toggle.labelElement;
		Show(label);
		Box(label, 0, 0, width - 48 * unit, height);
		MenuTextStyles.SetFontSize(label, 16 * unit, 16 * unit);
		label.style.unityTextAlign = TextAnchor.MiddleLeft;
		label.style.whiteSpace = WhiteSpace.NoWrap;
		label.style.overflow = Overflow.Hidden;
		label.style.textOverflow = TextOverflow.Ellipsis;
		Palette(label, "text", "--ui-item-detail-text");
		var input = toggle.Q<VisualElement>(null, Toggle.inputUssClassName);
		// The checkmark is hidden unless the query returned the input itself; the drawn track is
		// shown in its place.
		var check = input.Q<VisualElement>(null, Toggle.checkmarkUssClassName);
		if (check != input) Hide(check);
		Show(input);
		Box(input, width - 42 * unit, 0, 42 * unit, height);
		input.style.visibility = Visibility.Visible;
		input.style.paddingLeft = input.style.paddingRight = input.style.paddingTop = input.style.paddingBottom = 0;
		input.style.backgroundImage = StyleKeyword.None;
		input.style.backgroundColor = Color.clear;
		input.style.borderLeftWidth = input.style.borderRightWidth = input.style.borderTopWidth = input.style.borderBottomWidth = 0;
		Show(track);
		// The track is CloseGlyphSize units high (24 at unit 1) and centered vertically; a radius
		// of 12 units gives it fully rounded ends.
		Box(track, width - 42 * unit, (height - CloseGlyphSize * unit) / 2f, 42 * unit, CloseGlyphSize * unit);
		track.style.visibility = Visibility.Visible;
		track.style.borderLeftWidth = track.style.borderRightWidth = track.style.borderTopWidth = track.style.borderBottomWidth = unit;
		track.style.borderTopLeftRadius = track.style.borderTopRightRadius =
			track.style.borderBottomLeftRadius = track.style.borderBottomRightRadius = 12 * unit;
		Show(thumb);
		// The thumb is a 16-unit circle inset 3 units; StyleCompareSwitch moves it horizontally.
		Box(thumb, 3 * unit, 3 * unit, 16 * unit, 16 * unit);
		thumb.style.borderTopLeftRadius = thumb.style.borderTopRightRadius =
			thumb.style.borderBottomLeftRadius = thumb.style.borderBottomRightRadius = 8 * unit;
		StyleCompareSwitch(toggle, unit);
	}
	/// <summary>
	/// Reflects toggle.value without a relayout: classes mark on and off, and the thumb's left
	/// moves between 3 and 22 units, so at unit 1 the thumb spans 22 to 38 when on. Does nothing if
	/// LayoutCompareSwitch has not built the track.
	/// </summary>
	public static void StyleCompareSwitch(Toggle toggle, float unit)
	{
		var track = toggle.Q("Inventory/Compare/Track");
		if (track == null) return;
		var thumb = track.Q("Inventory/Compare/Thumb");
		bool on = toggle.value;
		track.AddToClassList("inventory-compare-track");
		thumb.AddToClassList("inventory-compare-thumb");
		track.EnableInClassList("is-on", on);
		thumb.EnableInClassList("is-on", on);
		thumb.style.left = (on ? 22 : 3) * unit;
	}

	/// <summary>
	/// Weak tables attach data to UI and asset objects without keeping them alive; an entry goes
	/// away when its key is collected.
	/// </summary>
	static readonly ConditionalWeakTable<VisualElement, PaletteBindings> PaletteUpdates = new();
	static readonly ConditionalWeakTable<SpriteAtlas, CloseArt> CloseSprites = new();
	static readonly ConditionalWeakTable<IPanel, ClosePanel> ClosePanels = new();
	/// <summary>
	/// Reuses ClosePanel keyed by settings, but only its Dpi field is read from this table.
	/// </summary>
	static readonly ConditionalWeakTable<PanelSettings, ClosePanel> CloseProfiles = new();
	/// <summary>
	/// Per-element palette state. Updates holds one action per channel, and Resolved is set once
	/// custom styles resolve; after that, BindPalette applies tokens through UiPalette immediately.
	/// </summary>
	sealed class PaletteBindings
	{
		internal bool Resolved;
		internal readonly Dictionary<string, Action> Updates = new();
		internal PaletteBindings(VisualElement element)
		{
			element.RegisterCallback<CustomStyleResolvedEvent>(evt =>
			{
				// Reacts only to the element's own style resolution.
				if (evt.target != element) return;
				Resolved = true;
				Refresh();
			});
			// The first geometry change while attached also marks the element resolved, so its
			// updates run even if no style-resolved event reached it first.
			element.RegisterCallback<GeometryChangedEvent>(_ =>
			{
				if (Resolved || element.panel == null) return;
				Resolved = true;
				Refresh();
			});
		}
		internal void Refresh()
		{
			// Iterates over a copy so that an update may rebind channels without breaking the
			// enumeration.
			foreach (Action update in Updates.Values.ToArray()) update();
		}
	}
	/// <summary>
	/// Font sizes in design units, multiplied by unit at the call sites; Content returns Body
	/// whatever the layout flag.
	/// </summary>
	internal static class Typography
	{
		internal const float Body = 20;
		internal const float ItemHeader = 16;
		internal const float Header = 18;
		internal const float ShortHeader = 20;
		internal const float Metadata = 12;
		internal const float ControlLabel = 13;
		internal static float Footer(bool shortLayout) => shortLayout ? ItemHeader : 14;
		internal static float Content(bool shortLayout) => Body;
		internal static float Label(bool shortLayout) => shortLayout ? ItemHeader : ControlLabel;
		internal static float Heading(bool shortLayout) => shortLayout ? ShortHeader : Header;
	}
	/// <summary>
	/// Used two ways: per panel it caches the PanelSettings found for that panel, and per settings
	/// it holds the dpi, where -1 means none has been set.
	/// </summary>
	sealed class ClosePanel
	{
		internal PanelSettings Settings;
		internal float Dpi = -1;
	}
	/// <summary>
	/// Holds the close sprite once it has been found for an atlas.
	/// </summary>
	sealed class CloseArt
	{
		internal Sprite Glyph;
	}
}
