// Stand-in for UI Toolkit's UnityEngine.UIElements.TextField: a text input whose value is its text.
namespace UnityEngine.UIElements
{
    public class TextField : TextInputBaseField<string>
    {
        public static readonly new string ussClassName = "unity-text-field";
        public static readonly new string inputUssClassName = ussClassName + "__input";

        public TextField() : this(null) { }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, maxLength, maskChar)
        {
            AddToClassList(ussClassName);
            visualInput.AddToClassList(inputUssClassName);
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            rawValue = "";
        }

        /// <summary>
        /// Only stored in this stub; in Unity it also lets Enter insert line breaks.
        /// </summary>
        public bool multiline { get; set; }

        public override string value
        {
            get => base.value;
            set => base.value = value ?? "";
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? "");
            text = rawValue;
        }
    }
}
