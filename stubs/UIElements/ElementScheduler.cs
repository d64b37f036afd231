// Part of the UI Toolkit stand-in (UnityEngine.UIElements): an element's scheduler; its items run on the
// frame loop while the element is in a panel.
using System;

namespace UnityEngine.UIElements
{
    internal sealed class ElementScheduler : IVisualElementScheduler
    {
        readonly VisualElement element;

        public ElementScheduler(VisualElement element) { this.element = element; }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => new ScheduledItem(element, timerUpdateEvent);
        public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(element, _ => updateEvent());
    }
}
