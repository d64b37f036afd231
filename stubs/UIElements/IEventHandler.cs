// Stand-in for UI Toolkit's UnityEngine.UIElements.IEventHandler: something events can be sent to.
namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }
}
