// Stand-in for UI Toolkit's UnityEngine.UIElements.ICustomStyle: reads an element's custom (--name) style properties.
namespace UnityEngine.UIElements
{
    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }
}
