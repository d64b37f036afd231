// Stand-in for UI Toolkit's UnityEngine.UIElements.ITextSelection: the caret and selection of a text field.
namespace UnityEngine.UIElements
{
    public interface ITextSelection
    {
        int cursorIndex { get; set; }
        int selectIndex { get; set; }
        void SelectAll();
        void SelectRange(int cursorIndex, int selectionIndex);

        internal float cursorWidth { get; set; }
    }
}
