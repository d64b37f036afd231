// Stand-in for UI Toolkit's UnityEngine.UIElements.TextInputBaseField<T>: a labelled text input; its text
// shows the value, and editing settings, caret and selection live in textEdition / textSelection.
namespace UnityEngine.UIElements
{
    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        public static readonly new string ussClassName = "unity-base-text-field";
        public static readonly new string inputUssClassName = ussClassName + "__input";

        protected TextInputBaseField(string label, int maxLength, char maskChar) : base(label, new TextElement())
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            textInput.AddToClassList("unity-text-element--inner-input-field-component");
            edit.maxLength = maxLength;
            edit.maskChar = maskChar;
        }

        internal TextElement textInput => (TextElement)visualInput;
        TextEditState edit => textInput.editState;

        public string text
        {
            get => textInput.text;
            protected set => textInput.text = value;
        }

        public ITextEdition textEdition => textInput;
        public ITextSelection textSelection => textInput;

        public bool isReadOnly { get => edit.isReadOnly; set => edit.isReadOnly = value; }
        /// <summary>
        /// Only stored in this stub: the text is never masked, whereas Unity shows maskChar in
        /// place of each character.
        /// </summary>
        public bool isPasswordField { get => edit.isPassword; set => edit.isPassword = value; }
        internal char maskChar => edit.maskChar;
        public int maxLength { get => edit.maxLength; set => edit.maxLength = value; }
        public bool isDelayed { get => edit.isDelayed; set => edit.isDelayed = value; }
        public bool hideMobileInput { get => edit.hideMobileInput; set => edit.hideMobileInput = value; }
        public TouchScreenKeyboardType keyboardType { get => edit.keyboardType; set => edit.keyboardType = value; }
        public TouchScreenKeyboard touchScreenKeyboard => edit.touchScreenKeyboard;
        public bool emojiFallbackSupport { get => textInput.emojiFallbackSupport; set => textInput.emojiFallbackSupport = value; }
        public int cursorIndex => edit.cursorIndex;
        public int selectIndex => edit.selectIndex;

        public void SelectAll() => edit.SelectAll();
        public void SelectRange(int cursorIndex, int selectionIndex) => edit.SelectRange(cursorIndex, selectionIndex);
    }
}
