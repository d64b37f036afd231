// Stand-in for UI Toolkit's UnityEngine.UIElements.TextValueField<T>: a text input for a number; the text is
// the value's string and typed text is read back with StringToValue.
namespace UnityEngine.UIElements
{
    public abstract class TextValueField<TValueType> : TextInputBaseField<TValueType>
    {
        protected TextValueField(string label, int maxLength) : base(label, maxLength, '*') { }

        protected abstract string ValueToString(TValueType value);
        protected abstract TValueType StringToValue(string str);

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            text = ValueToString(rawValue);
        }

        // What typing the text into the field does.
        internal void TypeText(string str) => value = StringToValue(str);
    }
}
