// Part of the UI Toolkit stand-in (UnityEngine.UIElements): the editing settings, caret and selection of a
// text field's inner text element.
namespace UnityEngine.UIElements
{
    internal sealed class TextEditState : ITextSelection
    {
        readonly System.Func<int> textLength;

        public TextEditState(System.Func<int> textLength) { this.textLength = textLength; }

        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
        public string placeholder { get; set; } = "";
        public bool hidePlaceholderOnFocus { get; set; }
        /// <summary>
        /// Always null in this stub; in Unity it is the on-screen keyboard the field has opened, if
        /// any.
        /// </summary>
        public TouchScreenKeyboard touchScreenKeyboard => null;
        public TouchScreenKeyboardType keyboardType { get; set; }
        public bool hideMobileInput { get; set; }
        public bool isDelayed { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isPassword { get; set; }

        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        float ITextSelection.cursorWidth { get; set; } = 1f;

        public void SelectAll()
        {
            selectIndex = 0;
            cursorIndex = textLength();
        }

        public void SelectRange(int cursorIndex, int selectionIndex)
        {
            this.cursorIndex = System.Math.Clamp(cursorIndex, 0, textLength());
            selectIndex = System.Math.Clamp(selectionIndex, 0, textLength());
        }
    }
}
