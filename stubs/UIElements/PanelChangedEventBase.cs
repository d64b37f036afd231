// Stand-in for UI Toolkit's UnityEngine.UIElements.PanelChangedEventBase: the base of the attach/detach events.
namespace UnityEngine.UIElements
{
    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        protected PanelChangedEventBase()
        {
            bubbles = false;
            tricklesDown = false;
        }
    }
}
