// Stand-in for UI Toolkit's UnityEngine.UIElements.EventBase<T>: an event type with its own type id and GetPooled().
namespace UnityEngine.UIElements
{
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        static readonly long typeId = NewTypeId();

        public static long TypeId() => typeId;
        public override long eventTypeId => typeId;

        public static T GetPooled() => new T();
    }
}
