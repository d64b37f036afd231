// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleBackgroundSize: a background-size style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value in this stub keeps any keyword already held, whereas Unity's setter also
    /// resets keyword to Undefined.
    /// </summary>
    public struct StyleBackgroundSize : IStyleValue<BackgroundSize>, IEquatable<StyleBackgroundSize>
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !a.Equals(b);
        public bool Equals(StyleBackgroundSize other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleBackgroundSize other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
