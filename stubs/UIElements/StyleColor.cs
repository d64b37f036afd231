// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleColor: a colour style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value here keeps any keyword already held; Unity's setter also resets keyword to
    /// Undefined.
    /// </summary>
    public struct StyleColor : IStyleValue<Color>, IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public bool Equals(StyleColor other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleColor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
