// Stand-in for UI Toolkit's UnityEngine.UIElements.EventBase<T>: an event type with GetPooled().
namespace UnityEngine.UIElements
{
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }
}
