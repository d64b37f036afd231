// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleInt: an integer style value (slices), or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value here keeps any keyword already held; Unity's setter also resets keyword to
    /// Undefined.
    /// </summary>
    public struct StyleInt : IStyleValue<int>, IEquatable<StyleInt>
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword keyword) => new StyleInt(keyword);
        public static bool operator ==(StyleInt a, StyleInt b) => a.Equals(b);
        public static bool operator !=(StyleInt a, StyleInt b) => !a.Equals(b);
        public bool Equals(StyleInt other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleInt other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
