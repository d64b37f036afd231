using System;
using Assets.SimpleLocalization;
using UnityEngine.UIElements;

/// <summary>
/// Placeholder shown for a feature awaiting launch. It hides itself once the feature's flag
/// (or the optional second flag) is on, and refreshes whenever the feature state changes.
/// </summary>
public sealed class ComingSoonView : VisualElement, IDisposable
{
	private readonly Func<string> source;
	private readonly string key;
	private readonly string alsoOpenKey;
	private readonly Label message;
	private readonly LocalizedVisualTree localization;
	private bool subscribed;

	/// <summary>
	/// A null key always reads off, so the view then hides only through alsoOpenKey.
	/// </summary>
	public ComingSoonView(string key, Func<string> source, string alsoOpenKey = null)
	{
		message = new Label { name = "coming-soon-message" };
		// The localised text is shown literally, so markup in a translation is not interpreted.
		message.enableRichText = false;
		this.key = key;
		this.alsoOpenKey = alsoOpenKey;
		this.source = source ?? throw new ArgumentNullException("source");
		name = "coming-soon";
		// The placeholder never takes pointer input, so controls underneath stay usable.
		pickingMode = PickingMode.Ignore;
		AddToClassList("ll-v3-panel");
		foreach (var sheet in ItemsWindowController.WindowSheets())
		{
			if (sheet == null)
				continue;
			var nm = sheet.name;
			if (nm == "_tokens" || nm == "_components" || nm == "_patterns")
				styleSheets.Add(sheet);
		}
		Add(message);
		message.AddToClassList("ll-body-copy");
		MenuTextStyles.Attach(this);
		UiPalette.Attach(this);
		MenuTextStyles.SetFontSize(message, 20f, 16f);
		localization = new LocalizedVisualTree(this);
		localization.Bind(message, "ui.arena.coming.soon", "Coming soon");
		RegisterCallback<AttachToPanelEvent>(OnAttach);
		RegisterCallback<DetachFromPanelEvent>(OnDetach);
		Refresh();
	}

	public void Refresh()
	{
		var state = source();
		// The placeholder hides once either key is open.
		bool on = FeatureStateReader.IsOn(state, key)
			|| (alsoOpenKey != null && FeatureStateReader.IsOn(state, alsoOpenKey));
		style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
		localization.Refresh();
	}

	// One subscription covers any number of remounts; the current state is applied on each attach.
	private void OnAttach(AttachToPanelEvent evt)
	{
		// Ignores events whose target is a descendant.
		if (evt.target != this)
			return;
		if (!subscribed)
		{
			FeatureStateReader.Changed += Refresh;
			subscribed = true;
		}
		Refresh();
	}

	private void OnDetach(DetachFromPanelEvent evt)
	{
		if (evt.target == this)
			Unsubscribe();
	}

	/// <summary>
	/// The flag keeps += and -= paired, so a detach after Dispose, or a second detach, never
	/// removes the handler twice.
	/// </summary>
	private void Unsubscribe()
	{
		if (subscribed)
			FeatureStateReader.Changed -= Refresh;
		subscribed = false;
	}

	/// <summary>
	/// This also unregisters the panel callbacks, so a later attach cannot resubscribe a disposed
	/// view.
	/// </summary>
	public void Dispose()
	{
		Unsubscribe();
		localization.Dispose();
		UnregisterCallback<AttachToPanelEvent>(OnAttach);
		UnregisterCallback<DetachFromPanelEvent>(OnDetach);
	}
}
