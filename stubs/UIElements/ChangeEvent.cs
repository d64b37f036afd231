// Stand-in for UI Toolkit's UnityEngine.UIElements.ChangeEvent: sent when a field's value changes.
namespace UnityEngine.UIElements
{
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.newValue = newValue;
            return e;
        }
    }
}
