// Stand-in for UI Toolkit's UnityEngine.UIElements.InputEvent: sent when the text of an input changes by typing.
namespace UnityEngine.UIElements
{
    public sealed class InputEvent : EventBase<InputEvent>
    {
        public string newData { get; private set; }

        public static InputEvent GetPooled(string previousData, string newData)
        {
            var e = GetPooled();
            e.newData = newData;
            return e;
        }
    }
}
