/*
 * Binds a text field to caller-supplied read and write delegates. While shown, it polls every 250
 * ms to copy the read value in without raising change events. Once the supplied open check fails,
 * it hides itself and runs the close callback. Show sets up the delegates that Refresh and the
 * field's change handler depend on, and Hide clears them.
 */
using System;
using UnityEngine.UIElements;

/// <summary>
/// A gold amount field, read from and written to the one place that owns it.
/// Refreshes itself while shown and hides once its section closes.
/// </summary>
public sealed class ItemDescriptionGoldView
{
  public const string BoxName = "Items/Description/Gold";
  public const string InputName = "Items/Description/GoldAmount";
  const long RefreshMs = 250;
  readonly VisualElement box;
  readonly TextField input;
  Func<string> read;
  Action<string> write;
  Func<bool> isOpen;
  Action closed;
  IVisualElementScheduledItem refresh;

  public ItemDescriptionGoldView(VisualElement root)
  {
    box = root.Q<VisualElement>(BoxName);
    input = root.Q<TextField>(InputName);
    // User edits reach the owner only while a Show is active, because Hide nulls write. Values
    // pushed with SetValueWithoutNotify never come back through this callback.
    input.RegisterValueChangedCallback(evt => write?.Invoke(evt.newValue));
  }

  public void Show(Func<string> readAmount, Action<string> writeAmount,
                   Func<bool> sectionOpen, Action onClosed = null)
  {
    // Hiding first pauses any earlier schedule, so a second Show never leaves two pollers running.
    Hide();
    read = readAmount;
    write = writeAmount;
    isOpen = sectionOpen;
    closed = onClosed;
    input.SetValueWithoutNotify(read?.Invoke() ?? string.Empty);
    box.style.display = DisplayStyle.Flex;
    refresh = box.schedule.Execute(Refresh).Every(RefreshMs);
  }

  public void Refresh()
  {
    if (read == null) return;
    if (isOpen != null && !isOpen())
    {
      // The callback is copied before Hide clears the field, so it still runs after the view has
      // reset.
      var done = closed;
      Hide();
      done?.Invoke();
      return;
    }
    var current = read() ?? string.Empty;
    if (current != input.value) input.SetValueWithoutNotify(current);
  }

  public void Hide()
  {
    refresh?.Pause();
    refresh = null;
    read = null;
    write = null;
    isOpen = null;
    closed = null;
    input.SetValueWithoutNotify(string.Empty);
    box.style.display = DisplayStyle.None;
  }
}
