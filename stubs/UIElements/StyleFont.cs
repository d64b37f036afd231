// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleFont: a font style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value here keeps any keyword already held; Unity's setter also resets keyword to
    /// Undefined.
    /// </summary>
    public struct StyleFont : IStyleValue<Font>, IEquatable<StyleFont>
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        public static implicit operator StyleFont(StyleKeyword keyword) => new StyleFont(keyword);
        public static bool operator ==(StyleFont a, StyleFont b) => a.Equals(b);
        public static bool operator !=(StyleFont a, StyleFont b) => !a.Equals(b);
        public bool Equals(StyleFont other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleFont other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
