// Stand-in for UI Toolkit's UnityEngine.UIElements.Focusable: something that can take the keyboard focus.
namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public abstract FocusController focusController { get; }
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public virtual bool canGrabFocus => focusable;

        /// <summary>
        /// Unlike Unity, focus is never handed on to a child through delegatesFocus.
        /// </summary>
        public virtual void Focus()
        {
            if (canGrabFocus) focusController?.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            if (focusController != null && focusController.focusedElement == this)
                focusController.SwitchFocus(null);
        }
    }
}
