// Stand-in for UI Toolkit's UnityEngine.UIElements.TextElement: an element that shows text. Text size is
// measured with a fixed glyph width and line height from the font size; rich-text tags take no room.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class TextElement : BindableElement, INotifyValueChanged<string>, ITextEdition, ITextSelection
    {
        public static readonly string ussClassName = "unity-text-element";

        string textValue = "";
        TextEditState edit;

        public TextElement()
        {
            AddToClassList(ussClassName);
        }

        public virtual string text
        {
            get => textValue;
            // Setting text sends no event in this stub, unlike Unity, where the text setter goes
            // through the value property and so sends a ChangeEvent<string> while on a panel.
            set
            {
                value ??= "";
                if (textValue == value) return;
                textValue = value;
                MarkDirtyRepaint();
            }
        }

        public bool enableRichText { get; set; } = true;
        public bool emojiFallbackSupport { get; set; } = true;

        string INotifyValueChanged<string>.value
        {
            get => text;
            set
            {
                if (text == value) return;
                if (panel == null)
                {
                    text = value;
                    return;
                }
                using var evt = ChangeEvent<string>.GetPooled(text, value);
                evt.target = this;
                text = value;
                SendEvent(evt);
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue) => text = newValue;

        // The editing settings, caret and selection (used when this is the text of an input field).
        internal TextEditState editState => edit ??= new TextEditState(() => text.Length);

        bool ITextEdition.isReadOnly { get => editState.isReadOnly; set => editState.isReadOnly = value; }
        int ITextEdition.maxLength { get => editState.maxLength; set => editState.maxLength = value; }
        string ITextEdition.placeholder { get => editState.placeholder; set => editState.placeholder = value; }
        bool ITextEdition.hidePlaceholderOnFocus { get => editState.hidePlaceholderOnFocus; set => editState.hidePlaceholderOnFocus = value; }
        TouchScreenKeyboard ITextEdition.touchScreenKeyboard => editState.touchScreenKeyboard;
        TouchScreenKeyboardType ITextEdition.keyboardType { get => editState.keyboardType; set => editState.keyboardType = value; }
        bool ITextEdition.hideMobileInput { get => editState.hideMobileInput; set => editState.hideMobileInput = value; }
        bool ITextEdition.isDelayed { get => editState.isDelayed; set => editState.isDelayed = value; }
        int ITextSelection.cursorIndex { get => editState.cursorIndex; set => editState.cursorIndex = value; }
        int ITextSelection.selectIndex { get => editState.selectIndex; set => editState.selectIndex = value; }
        float ITextSelection.cursorWidth { get => ((ITextSelection)editState).cursorWidth; set => ((ITextSelection)editState).cursorWidth = value; }
        void ITextSelection.SelectAll() => editState.SelectAll();
        void ITextSelection.SelectRange(int cursorIndex, int selectionIndex) => editState.SelectRange(cursorIndex, selectionIndex);

        // The text without rich-text tags when they are on.
        internal string PlainText(string s)
        {
            s ??= "";
            // Every <...> run is removed here, not only the tags Unity's rich text recognizes;
            // Unity leaves unrecognized tags showing as text.
            return enableRichText ? Regex.Replace(s, "<[^<>]*>", "") : s;
        }

        public Vector2 MeasureTextSize(string textToMeasure, float width, UIElements.MeasureMode widthMode, float height, UIElements.MeasureMode heightMode) =>
            MeasureTextSize(textToMeasure, width, (MeasureMode)widthMode, height, (MeasureMode)heightMode);

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            var s = resolvedStyle;
            float size = s.fontSize > 0 ? s.fontSize : 12f;
            float glyph = size * 0.55f + s.letterSpacing, line = size * 1.25f;
            var lines = PlainText(textToMeasure).Split('\n');
            float widest = 0;
            int count = 0;
            bool wrap = widthMode != MeasureMode.Undefined && width > 0 && s.whiteSpace != WhiteSpace.NoWrap && s.whiteSpace != WhiteSpace.Pre;
            foreach (var l in lines)
            {
                float w = l.Length * glyph;
                // A long line is split by length alone, not at word breaks as in Unity: at font
                // size 12 with no letter spacing, 20 characters are 132 wide, so a width of 100
                // gives ceil(1.32) = 2 lines.
                int n = wrap && w > width ? (int)Math.Ceiling(w / width) : 1;
                count += n;
                widest = Math.Max(widest, n > 1 ? width : w);
            }
            if (widthMode == MeasureMode.Exactly) widest = width;
            else if (widthMode == MeasureMode.AtMost) widest = Math.Min(widest, width);
            float tall = count * line;
            if (heightMode == MeasureMode.Exactly) tall = height;
            else if (heightMode == MeasureMode.AtMost) tall = Math.Min(tall, height);
            return new Vector2(widest, tall);
        }
    }
}
