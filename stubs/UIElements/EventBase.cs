// Stand-in for UI Toolkit's UnityEngine.UIElements.EventBase: an event with its target, phase and
// propagation flags.
using System;

namespace UnityEngine.UIElements
{
    public abstract class EventBase : IDisposable
    {
        protected EventBase()
        {
            timestamp = (long)(Time.realtimeSinceStartupAsDouble * 1000.0);
            bubbles = true;
            tricklesDown = true;
        }

        public long timestamp { get; protected set; }
        internal bool bubbles { get; set; }
        internal bool tricklesDown { get; set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        internal bool isPropagationStopped { get; private set; }
        internal bool isImmediatePropagationStopped { get; private set; }
        internal bool isDefaultPrevented { get; private set; }
        public Event imguiEvent { get; protected set; }
        public bool dispatch => propagationPhase != PropagationPhase.None;

        // Set by FocusController.IgnoreEvent: the focus controller's own handling skips this event.
        internal bool focusIgnored;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void PreventDefault() => isDefaultPrevented = true;

        /// <summary>
        /// Dispose does nothing in this stub, whereas Unity returns a pooled event to its pool on
        /// Dispose.
        /// </summary>
        public virtual void Dispose() { }
    }
}
