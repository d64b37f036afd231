// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleScale: a scale style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value here keeps any keyword already held; Unity's setter also resets keyword to
    /// Undefined.
    /// </summary>
    public struct StyleScale : IStyleValue<Scale>, IEquatable<StyleScale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
        public static bool operator ==(StyleScale a, StyleScale b) => a.Equals(b);
        public static bool operator !=(StyleScale a, StyleScale b) => !a.Equals(b);
        public bool Equals(StyleScale other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleScale other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
