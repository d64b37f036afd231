// Part of the UI Toolkit stand-in (UnityEngine.UIElements): one scheduled callback: runs once after its
// delay, or every interval, until paused or stopped by its condition.
using System;

namespace UnityEngine.UIElements
{
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> callback;
        long startMs, delayMs, intervalMs, lastMs = -1;
        bool every;
        Func<bool> stopCondition;

        public ScheduledItem(VisualElement element, Action<TimerState> callback)
        {
            this.element = element;
            this.callback = callback;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            startMs = UIElementsRuntimeUtility.NowMs();
            lastMs = -1;
            if (isActive) return;
            isActive = true;
            UIElementsRuntimeUtility.scheduled.Add(this);
        }

        public void Pause()
        {
            if (!isActive) return;
            isActive = false;
            UIElementsRuntimeUtility.scheduled.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            this.delayMs = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            this.delayMs = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            this.intervalMs = intervalMs;
            every = true;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            this.stopCondition = stopCondition;
            return this;
        }

        internal void Tick(long now)
        {
            if (!isActive || element.panel == null) return;
            if (now < startMs + delayMs) return;
            if (lastMs >= 0 && now - lastMs < intervalMs) return;
            if (stopCondition != null && stopCondition())
            {
                Pause();
                return;
            }
            var state = new TimerState { start = lastMs >= 0 ? lastMs : startMs, now = now };
            lastMs = now;
            // Without Every, the item runs once.
            if (!every && stopCondition == null) Pause();
            try { callback(state); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
