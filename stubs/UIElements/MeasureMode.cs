// Stand-in for the namespace-level UnityEngine.UIElements.MeasureMode the game passes to MeasureTextSize
// (the same modes as VisualElement.MeasureMode).
namespace UnityEngine.UIElements
{
    public enum MeasureMode
    {
        Undefined,
        Exactly,
        AtMost
    }
}
