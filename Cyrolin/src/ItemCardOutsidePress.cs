using System;
using UnityEngine;
using UnityEngine.UIElements;

// Closes an item card when a press lands outside it.
public sealed class ItemCardOutsidePress
{
  // A card may pass its own rule that keeps it open while that rule holds.
  readonly VisualElement inside;
  readonly Func<bool> open;
  readonly Func<bool> keep;
  readonly Action close;
  readonly IVisualElementScheduledItem tick;
  int shownFrame;

  internal static Func<Vector2?> ReadPress = () => Input.GetMouseButtonDown(0)
    ? (Vector2?)(Vector2)Input.mousePosition : null;

  public ItemCardOutsidePress(VisualElement inside, Func<bool> open,
                              Action close, Func<bool> keep = null)
  {
    this.inside = inside;
    this.open = open;
    this.close = close;
    this.keep = keep;
    // The poller ticks every frame but starts paused, so nothing is read before Watch.
    tick = inside.schedule.Execute(Tick).Every(0);
    tick.Pause();
  }

  // A click that opened a card can still be in flight as the card appears, so
  // the poller starts a frame after each Show.
  public void Watch()
  {
    shownFrame = Time.frameCount;
    tick.Resume();
  }

  public void Stop() => tick.Pause();

  void Tick()
  {
    // Once the card reports closed, the poller pauses itself, so a missed Stop leaves no frame
    // work behind.
    if (!open()) { tick.Pause(); return; }
    if (Time.frameCount == shownFrame || inside.panel == null
        || (keep != null && keep())) return;
    var press = ReadPress();
    if (press == null) return;
    var panel = inside.panel;
    // Input.mousePosition counts y up from the bottom and the panel counts down from the top: a
    // press at y 100 on a 1080-high screen becomes y 980.
    var local = RuntimePanelUtils.ScreenToPanel(panel,
      new Vector2(press.Value.x, Screen.height - press.Value.y));
    var hit = panel.Pick(local);
    // A press on empty panel space picks nothing and also closes the card.
    if (hit == null || (hit != inside && !inside.Contains(hit))) close();
  }
}
