// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleBackgroundRepeat: a background-repeat style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// In this stub, setting value leaves keyword as it was, whereas Unity's value setter also
    /// resets keyword to Undefined.
    /// </summary>
    public struct StyleBackgroundRepeat : IStyleValue<BackgroundRepeat>, IEquatable<StyleBackgroundRepeat>
    {
        public BackgroundRepeat value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static implicit operator StyleBackgroundRepeat(StyleKeyword keyword) => new StyleBackgroundRepeat(keyword);
        public static bool operator ==(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => !a.Equals(b);
        public bool Equals(StyleBackgroundRepeat other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleBackgroundRepeat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
