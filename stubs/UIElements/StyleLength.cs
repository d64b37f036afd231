// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleLength: a length style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value in this stub keeps the old keyword, whereas Unity's setter also changes
    /// keyword to match the new value.
    /// </summary>
    public struct StyleLength : IStyleValue<Length>, IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v)
        {
            value = v;
            keyword = v.IsAuto() ? StyleKeyword.Auto : v.IsNone() ? StyleKeyword.None : StyleKeyword.Undefined;
        }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleLength other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
