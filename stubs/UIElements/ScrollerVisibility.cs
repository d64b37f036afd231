// Stand-in for UI Toolkit's UnityEngine.UIElements.ScrollerVisibility: when a ScrollView shows its scroll bars.
namespace UnityEngine.UIElements
{
    public enum ScrollerVisibility
    {
        Auto, AlwaysVisible, Hidden
    }
}
