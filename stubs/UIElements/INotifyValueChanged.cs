// Stand-in for UI Toolkit's UnityEngine.UIElements.INotifyValueChanged<T>: a control with a value that sends ChangeEvent<T>.
namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }
}
