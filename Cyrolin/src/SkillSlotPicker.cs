using System;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

// Choosing which skill slot a skill goes in, as an inset inside the inventory window rather than a
// nested window. Slots 1–3 are the main skills, 4–6 the secondary skills; the actions on offer are
// matched to their slot by id. Choosing a slot invokes its action; Cancel closes the inset again.

public sealed class SkillSlotPicker
{
	public const string HostClass = "items-skill-picker-host";
	public const string RootName = "Items/SkillPicker";
	public const string OpenClass = "items-skill-picker-open";
	public const string SlotPrefix = "Items/SkillPicker/Slot/";
	public const string CancelName = "Items/SkillPicker/Cancel";
	public const int PositionCount = 6;
	private const int SlotsPerType = 3;

	private readonly VisualElement root;
	private readonly VisualElement host;
	private readonly LocalizedVisualTree localization;
	private readonly EventCallback<DetachFromPanelEvent> onDetach;

	// The block closes when it leaves its panel, so it never outlives the window it was opened from.
	private SkillSlotPicker(VisualElement root, VisualElement host)
	{
		this.root = root;
		this.host = host;
		localization = new LocalizedVisualTree(root, null);
		// Kept as one delegate instance so Close can unregister the same callback that Open
		// registered.
		onDetach = _ => Close();
	}

	// The one picker per window, found on the nearest window or host ancestor and created on first use.
	public static SkillSlotPicker Find(VisualElement inside)
	{
		for (VisualElement e = inside; e != null; e = e.parent)
		{
			// A window is recognised by its name or by the host class. The first match wins, and
			// no search continues past it.
			if (e.name != "Items/Window" && !e.ClassListContains(HostClass))
				continue;

			VisualElement block = e.Q<VisualElement>(RootName);
			if (block == null)
				return null;

			// The picker is cached on the block, so every Find for the same window returns one
			// instance.
			if (!(block.userData is SkillSlotPicker picker))
				block.userData = picker = new SkillSlotPicker(block, e);

			return picker;
		}
		return null;
	}

	// `order` holds the actions on offer; each whose id is slot1–slot3 lands in that slot of the main
	// group, or of the secondary group when `secondary` is set.
	public void Open(bool secondary, IList<(ItemAction Action, Sprite Icon)> order,
		Action<ItemAction> invoke, Action onCancel)
	{
		// Clearing any earlier card and detach callback keeps a second Open from stacking content
		// or registrations.
		Close();

		if (ObjectHelper.LocalPlayerComponent<PlayerSkills>()?.SkillBuildAvailable == true)
		{
			onCancel?.Invoke();
			return;
		}

		(ItemAction Action, Sprite Icon)[] slots = new (ItemAction Action, Sprite Icon)[PositionCount];
		foreach ((ItemAction Action, Sprite Icon) entry in order)
		{
			// "slot2" parses to 2. In the secondary group it lands at index 4, which is shown as
			// slot 5. Ids outside 1–3 or without a number are ignored, and a later duplicate
			// replaces an earlier one.
			if (entry.Action != null && entry.Action.Id.StartsWith("slot")
				&& int.TryParse(entry.Action.Id.Substring(4), out int number)
				&& number >= 1 && number <= SlotsPerType)
				slots[number - 1 + (secondary ? SlotsPerType : 0)] = entry;
		}

		VisualElement card = new VisualElement();
		card.AddToClassList("items-skill-picker-card");

		Label title = new Label(ItemDescriptionView.FormatText(Localize("ui.skill.choose.slot",
			"Choose skill slot")));
		title.AddToClassList("items-skill-picker-title");
		card.Add(title);
		localization.Bind(title, "ui.skill.choose.slot", "Choose skill slot");

		VisualElement groups = new VisualElement();
		groups.AddToClassList("items-skill-picker-groups");
		for (int group = 0; group < 2; group++)
		{
			VisualElement column = new VisualElement();
			column.AddToClassList("items-skill-picker-group");

			Label header = new Label(group == 0 ? Localize("ui.skill.main", "Main skills")
				: Localize("ui.skill.secondary", "Secondary skills"));
			header.AddToClassList("items-skill-picker-label");
			column.Add(header);
			localization.Bind(header, group == 0 ? "ui.skill.main" : "ui.skill.secondary",
				group == 0 ? "Main skills" : "Secondary skills");

			VisualElement row = new VisualElement();
			row.AddToClassList("items-skill-picker-row");
			for (int place = 0; place < SlotsPerType; place++)
			{
				int position = group * SlotsPerType + place;
				row.Add(BuildSlot(position, slots[position], invoke, onCancel));
			}
			column.Add(row);

			groups.Add(column);
		}
		card.Add(groups);

		Button cancel = new Button { name = CancelName, text = Localize("ui.cancel", "Cancel") };
		cancel.AddToClassList("items-skill-picker-cancel");
		cancel.clicked += () => { Close(); onCancel?.Invoke(); };
		card.Add(cancel);
		localization.Bind(cancel, "ui.cancel", "Cancel");

		root.Add(card);
		root.style.display = DisplayStyle.Flex;
		host.AddToClassList(OpenClass);

		// One unregister in Close() for a choice, the cancel button, or the window closing.
		root.RegisterCallback(onDetach);
	}

	private Button BuildSlot(int position, (ItemAction Action, Sprite Icon) choice,
		Action<ItemAction> invoke, Action onCancel)
	{
		Button slot = new Button { name = SlotPrefix + position };
		slot.AddToClassList("items-skill-picker-slot");

		Label number = new Label((position + 1).ToString());
		number.AddToClassList("items-skill-picker-number");
		slot.Add(number);

		if (choice.Icon != null)
		{
			VisualElement icon = new VisualElement();
			icon.AddToClassList("items-skill-picker-icon");
			icon.style.backgroundImage = new StyleBackground(choice.Icon);
			slot.Add(icon);
		}

		ItemAction action = choice.Action;
		// A slot with no action is disabled. An action without an IsEnabled check counts as
		// enabled.
		slot.SetEnabled(action != null && action.IsEnabled?.Invoke() != false);
		if (action == null)
			return slot;

		slot.clicked += () =>
		{
			// IsEnabled is checked again at click time, since it may have changed since the slot
			// was built.
			if (action.IsEnabled?.Invoke() == false)
			{
				slot.SetEnabled(false);
				return;
			}

			// Closing happens before invoking, so the action runs with the picker already torn
			// down.
			Close();
			// Availability can change while the block is open; do not act on a stale choice.
			if (ObjectHelper.LocalPlayerComponent<PlayerSkills>()?.SkillBuildAvailable == true)
			{
				onCancel?.Invoke();
				return;
			}
			invoke(action);
		};
		return slot;
	}

	public void Close()
	{
		// Unregistering a callback that is not registered does nothing, so Close also works when
		// nothing is open.
		root.UnregisterCallback(onDetach);
		// Bindings are unbound before Clear so none are left on the removed labels.
		localization.Unbind(root);
		root.Clear();
		root.style.display = DisplayStyle.None;
		host.RemoveFromClassList(OpenClass);
	}

	// Close first, so no open block outlives the window; then release the localization bindings.
	public void Dispose()
	{
		Close();
		localization.Dispose();
	}

	private static string Localize(string key, string fallback)
	{
		return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
	}
}
