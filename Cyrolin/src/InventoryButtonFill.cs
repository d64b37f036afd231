/*
 * Paints a cut-corner filled shape in place of a UI Toolkit button's background color. Apply
 * creates one overlay element per button, inserted just before the button in its parent. On each
 * sync, the overlay copies the button's position, size, display, visibility, opacity and enabled
 * state, then paints the polygon with its own fill and unit. ApplySharedStyle draws the same shape
 * straight into the parent's mesh, with the color read from the --inventory-button-fill custom
 * style. Both kinds sync on geometry changes and on every scheduler tick while attached, and pause
 * while off a panel or hidden through KeptWindow.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class InventoryButtonFill : VisualElement
{
	readonly Button button;
	readonly IVisualElementScheduledItem syncSchedule;
	Color fill;
	float unit;
	Rect previousBounds;
	DisplayStyle previousDisplay;
	Visibility previousVisibility;
	float previousOpacity;
	bool previousEnabled;
	bool synced;
	bool listeningKeptWindow;
	internal int syncCount;
	/// <summary>
	/// The weak table gives each button at most one overlay and does not keep a removed button
	/// alive.
	/// </summary>
	static readonly ConditionalWeakTable<Button, InventoryButtonFill> Fills = new();
	static readonly ConditionalWeakTable<Button, SharedStyleFill> SharedFills = new();

	private InventoryButtonFill(Button button)
	{
		this.button = button;
		name = "Inventory/ControlFill";
		pickingMode = PickingMode.Ignore;
		style.position = Position.Absolute;
		button.RegisterCallback<GeometryChangedEvent>(_ => Sync());
		button.RegisterCallback<AttachToPanelEvent>(_ => OnAttach());
		button.RegisterCallback<DetachFromPanelEvent>(_ => OnDetach());
		// Hover changes only need a redraw, not a re-sync of bounds.
		button.RegisterCallback<PointerEnterEvent>(_ => MarkDirtyRepaint());
		button.RegisterCallback<PointerLeaveEvent>(_ => MarkDirtyRepaint());
		// Polling catches changes that raise no GeometryChangedEvent on the button, such as
		// resolved opacity or enabled state.
		syncSchedule = button.schedule.Execute(Sync).Every(0);
		generateVisualContent += Draw;
		// When built for a button already on a panel, AttachToPanelEvent will not fire again, so
		// attach handling runs now.
		if (button.panel != null)
		{
			OnAttach();
		}
		else
		{
			syncSchedule.Pause();
		}
	}

	void OnAttach()
	{
		ListenKeptWindow(true);
		UpdateSchedule();
	}

	void OnDetach()
	{
		ListenKeptWindow(false);
		syncSchedule?.Pause();
		// Sync puts the overlay back beside the button after the button is re-added.
		RemoveFromHierarchy();
	}

	void ListenKeptWindow(bool on)
	{
		// The guard keeps the handler from being added twice to the static event, which holds this
		// instance until it is removed.
		if (listeningKeptWindow == on)
		{
			return;
		}

		listeningKeptWindow = on;
		if (on)
		{
			KeptWindow.VisibilityChanged += OnKeptWindowChanged;
			return;
		}

		KeptWindow.VisibilityChanged -= OnKeptWindowChanged;
	}

	void OnKeptWindowChanged(VisualElement root, bool visible)
	{
		// Visibility events for windows that do not contain this button are ignored.
		if (root == null || (root != button && !root.Contains(button)))
		{
			return;
		}

		if (!visible)
		{
			syncSchedule?.Pause();
			return;
		}

		UpdateSchedule();
	}

	void UpdateSchedule()
	{
		if (button.panel == null || KeptWindow.IsHidden(button))
		{
			syncSchedule?.Pause();
			return;
		}

		syncSchedule?.Resume();
		Sync();
	}

	public static void Apply(Button button, Color fill, float unit = 1f)
	{
		if (button == null)
		{
			return;
		}
		// The overlay is built on the first Apply only; later calls just change its fill and unit.
		var overlay = Fills.GetValue(button, source => new InventoryButtonFill(source));
		// The button's own background is cleared so only the polygon shows.
		button.style.backgroundColor = Color.clear;
		// Approximately avoids repaints from tiny float differences in unit.
		var changed = overlay.fill != fill || !Mathf.Approximately(overlay.unit, unit);
		overlay.fill = fill;
		overlay.unit = unit;
		if (changed)
		{
			overlay.MarkDirtyRepaint();
		}
		// Sync also inserts a freshly made overlay into the button's parent.
		overlay.Sync();
	}

	public static void ApplyState(Button button, bool selected = false, float unit = 1f)
	{
		if (button == null)
		{
			return;
		}
		button.AddToClassList("inventory-panel-button");
		button.EnableInClassList("inventory-panel-button--selected", selected);
		// The palette callback passes each resolved color to Apply with the unit given here.
		InventoryPresentation.BindPalette(button, "fill", "--inventory-panel-button-fill", color => Apply(button, color, unit));
	}

	public static void ApplySharedStyle(Button button)
	{
		if (button == null)
		{
			return;
		}
		button.AddToClassList("inventory-button");
		InventoryPresentation.Sprite(button, "button");
		SharedFills.GetValue(button, source => new SharedStyleFill(source)).Sync();
	}

	void Sync()
	{
		syncCount++;
		// A button with no parent leaves nothing to align with, so the overlay leaves too.
		if (button.parent == null)
		{
			RemoveFromHierarchy();
			return;
		}
		if (parent != button.parent)
		{
			// Inserting at the button's index places the overlay just before it, so it renders
			// underneath. Clearing synced forces a full copy into the new parent.
			button.parent.Insert(button.parent.IndexOf(button), this);
			synced = false;
		}

		var bounds = button.layout;
		// Layout is NaN until the first layout pass, so nothing is copied yet.
		if (float.IsNaN(bounds.width) || float.IsNaN(bounds.height))
		{
			return;
		}
		// Absolute left/top are measured inside the parent's border. For example, layout x 12 in a
		// parent with a 2px left border gives left 10.
		bounds.x -= button.parent.resolvedStyle.borderLeftWidth;
		bounds.y -= button.parent.resolvedStyle.borderTopWidth;
		var resolved = button.resolvedStyle;
		var enabled = button.enabledInHierarchy;
		// When nothing has changed since the last copy, style writes and repaints are skipped.
		if (synced && bounds == previousBounds && resolved.display == previousDisplay && resolved.visibility == previousVisibility && resolved.opacity == previousOpacity && enabled == previousEnabled)
		{
			return;
		}
		style.left = bounds.x;
		style.top = bounds.y;
		style.width = bounds.width;
		style.height = bounds.height;
		style.display = resolved.display;
		style.visibility = resolved.visibility;
		style.opacity = resolved.opacity;
		SetEnabled(enabled);
		previousBounds = bounds;
		previousDisplay = resolved.display;
		previousVisibility = resolved.visibility;
		previousOpacity = resolved.opacity;
		previousEnabled = enabled;
		synced = true;
		MarkDirtyRepaint();
	}

	void Draw(MeshGenerationContext context)
	{
		DrawPolygon(context, new Rect(0f, 0f, contentRect.width, contentRect.height), fill, unit);
	}

	/// <summary>
	/// With unit 1, offset is 0.5, step (the inset from each edge) is 1.5, and diagonal (the corner
	/// cut) is about 4.21. A box 8.41 or smaller in either side draws nothing.
	/// </summary>
	static void DrawPolygon(MeshGenerationContext context, Rect bounds, Color fill, float unit)
	{
		var width = bounds.width;
		var height = bounds.height;
		var offset = 0.5f * unit;
		var step = 3f * offset;
		var diagonal = (7f + Mathf.Sqrt(2f)) * offset;
		if (width <= diagonal * 2f || height <= diagonal * 2f)
		{
			return;
		}
		var painter = context.painter2D;
		painter.fillColor = fill;
		painter.BeginPath();
		// There are eight vertices, clockwise from the top left, with each corner cut at 45
		// degrees between (diagonal, step) and (step, diagonal).
		painter.MoveTo(bounds.position + new Vector2(diagonal, step));
		painter.LineTo(bounds.position + new Vector2(width - diagonal, step));
		painter.LineTo(bounds.position + new Vector2(width - step, diagonal));
		painter.LineTo(bounds.position + new Vector2(width - step, height - diagonal));
		painter.LineTo(bounds.position + new Vector2(width - diagonal, height - step));
		painter.LineTo(bounds.position + new Vector2(diagonal, height - step));
		painter.LineTo(bounds.position + new Vector2(step, height - diagonal));
		painter.LineTo(bounds.position + new Vector2(step, diagonal));
		painter.ClosePath();
		painter.Fill();
	}

	/// <summary>
	/// Draws through the parent's generateVisualContent, in the parent's coordinates, using the
	/// button's layout rect, so no extra element is added.
	/// </summary>
	sealed class SharedStyleFill
	{
		static readonly CustomStyleProperty<Color> FillProperty = new("--inventory-button-fill");
		readonly Button button;
		readonly IVisualElementScheduledItem syncSchedule;
		VisualElement owner;
		Rect bounds;
		Color color;
		DisplayStyle display;
		Visibility visibility;
		float opacity;
		bool styleResolved;
		bool listeningKeptWindow;
		internal int syncCount;

		public SharedStyleFill(Button button)
		{
			this.button = button;
			button.style.backgroundColor = Color.clear;
			button.RegisterCallback<GeometryChangedEvent>(_ => Sync());
			button.RegisterCallback<AttachToPanelEvent>(_ => OnAttach());
			button.RegisterCallback<DetachFromPanelEvent>(_ => OnDetach());
			// Sync reads the custom property only after the button's own style has resolved at
			// least once.
			button.RegisterCallback<CustomStyleResolvedEvent>(evt =>
			{
				if (evt.target != button)
				{
					return;
				}
				styleResolved = true;
				Sync();
			});
			syncSchedule = button.schedule.Execute(Sync).Every(0);
			if (button.panel != null)
			{
				OnAttach();
				return;
			}
			syncSchedule.Pause();
		}

		void OnAttach()
		{
			ListenKeptWindow(true);
			UpdateSchedule();
		}

		void OnDetach()
		{
			ListenKeptWindow(false);
			syncSchedule?.Pause();
			// A later attach must wait for a fresh style resolution before drawing.
			styleResolved = false;
			SetOwner(null);
		}

		void ListenKeptWindow(bool on)
		{
			if (listeningKeptWindow == on)
			{
				return;
			}

			listeningKeptWindow = on;
			if (on)
			{
				KeptWindow.VisibilityChanged += OnKeptWindowChanged;
				return;
			}

			KeptWindow.VisibilityChanged -= OnKeptWindowChanged;
		}

		void OnKeptWindowChanged(VisualElement root, bool visible)
		{
			if (root == null || (root != button && !root.Contains(button)))
			{
				return;
			}

			if (!visible)
			{
				syncSchedule?.Pause();
				return;
			}

			UpdateSchedule();
		}

		void UpdateSchedule()
		{
			if (button.panel == null || KeptWindow.IsHidden(button))
			{
				syncSchedule?.Pause();
				return;
			}

			syncSchedule?.Resume();
			Sync();
		}

		public void Sync()
		{
			syncCount++;
			// The parent is the drawing owner only while the button is on a panel.
			SetOwner(button.panel == null ? null : button.parent);
			if (owner == null || !styleResolved)
			{
				return;
			}

			var resolved = button.resolvedStyle;
			// Without a resolved color, the previous cached values and drawing stay as they are.
			if (!UiPalette.TryGet(button, FillProperty, out var nextColor))
			{
				return;
			}
			if (bounds == button.layout && color == nextColor && display == resolved.display && visibility == resolved.visibility && opacity == resolved.opacity)
			{
				return;
			}

			bounds = button.layout;
			color = nextColor;
			display = resolved.display;
			visibility = resolved.visibility;
			opacity = resolved.opacity;
			owner.MarkDirtyRepaint();
		}

		void SetOwner(VisualElement next)
		{
			// The draw handler moves between parents, and the old owner is repainted so the shape
			// disappears from it.
			if (owner == next)
			{
				return;
			}
			if (owner != null)
			{
				owner.generateVisualContent -= Draw;
				owner.MarkDirtyRepaint();
			}
			owner = next;
			if (owner != null)
			{
				owner.generateVisualContent += Draw;
				owner.MarkDirtyRepaint();
			}
		}

		void Draw(MeshGenerationContext context)
		{
			if (display == DisplayStyle.None || visibility != Visibility.Visible || opacity <= 0f)
			{
				return;
			}

			var drawColor = color;
			// Drawing in the parent does not inherit the button's opacity, so it is folded into
			// alpha: alpha 0.8 at opacity 0.5 gives 0.4.
			drawColor.a *= opacity;
			DrawPolygon(context, bounds, drawColor, 1f);
		}
	}
}
