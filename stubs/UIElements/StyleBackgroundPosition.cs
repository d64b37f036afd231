// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleBackgroundPosition: a background-position style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Here value and keyword are independent, so setting value keeps any keyword already held;
    /// Unity's setter also resets keyword to Undefined.
    /// </summary>
    public struct StyleBackgroundPosition : IStyleValue<BackgroundPosition>, IEquatable<StyleBackgroundPosition>
    {
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static implicit operator StyleBackgroundPosition(StyleKeyword keyword) => new StyleBackgroundPosition(keyword);
        public static bool operator ==(StyleBackgroundPosition a, StyleBackgroundPosition b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundPosition a, StyleBackgroundPosition b) => !a.Equals(b);
        public bool Equals(StyleBackgroundPosition other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleBackgroundPosition other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
