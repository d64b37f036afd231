// Stand-in for UI Toolkit's UnityEngine.UIElements.FocusController: the focused element of a panel; moving the
// focus sends FocusOut, Blur, FocusIn and Focus, and makes the panel the one the keyboard goes to.
namespace UnityEngine.UIElements
{
    public class FocusController
    {
        public FocusController(IPanel panel) { this.panel = panel; }

        internal IPanel panel { get; }
        public Focusable focusedElement { get; private set; }

        // The controller whose panel took the focus last: the keyboard's panel.
        internal static FocusController Latest { get; private set; }

        // The focus controller's own handling (focus on press, Tab) skips this event.
        public void IgnoreEvent(EventBase evt)
        {
            if (evt != null) evt.focusIgnored = true;
        }

        internal void SwitchFocus(Focusable newFocus, FocusChangeDirection direction = null)
        {
            var old = focusedElement;
            if (old == newFocus) return;
            direction ??= FocusChangeDirection.unspecified;
            if (old != null)
            {
                old.SendEvent(FocusOutEvent.GetPooled(old, newFocus, direction, this));
                focusedElement = null;
                old.SendEvent(BlurEvent.GetPooled(old, newFocus, direction, this));
            }
            if (newFocus != null)
            {
                newFocus.SendEvent(FocusInEvent.GetPooled(newFocus, old, direction, this));
                focusedElement = newFocus;
                Latest = this;
                newFocus.SendEvent(FocusEvent.GetPooled(newFocus, old, direction, this));
            }
        }
    }
}
