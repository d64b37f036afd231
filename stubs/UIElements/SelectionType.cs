// Stand-in for UI Toolkit's UnityEngine.UIElements.SelectionType: how many rows a collection view can select.
namespace UnityEngine.UIElements
{
    public enum SelectionType
    {
        None, Single, Multiple
    }
}
