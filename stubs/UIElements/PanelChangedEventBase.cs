// Stand-in for UI Toolkit's UnityEngine.UIElements.PanelChangedEventBase: the base of the attach/detach events: the panels left and joined.
namespace UnityEngine.UIElements
{
    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        protected PanelChangedEventBase()
        {
            bubbles = false;
            tricklesDown = false;
        }

        public IPanel originPanel { get; internal set; }
        public IPanel destinationPanel { get; internal set; }

        public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            var e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }
}
