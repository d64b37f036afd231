// Stand-in for UI Toolkit's UnityEngine.UIElements.IntegerField: a text input for an int.
using System.Globalization;

namespace UnityEngine.UIElements
{
    public class IntegerField : TextValueField<int>
    {
        public static readonly new string ussClassName = "unity-integer-field";

        public IntegerField() : this(null) { }
        public IntegerField(int maxLength) : this(null, maxLength) { }

        public IntegerField(string label, int maxLength = 1000) : base(label, maxLength)
        {
            AddToClassList(ussClassName);
            text = "0";
        }

        protected override string ValueToString(int v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses plain integers only, where Unity also evaluates math expressions like 2*3.
        /// </summary>
        protected override int StringToValue(string str) =>
            int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : rawValue;
    }
}
