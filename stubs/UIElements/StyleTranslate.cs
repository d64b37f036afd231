// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleTranslate: a translation style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    public struct StyleTranslate : IStyleValue<Translate>, IEquatable<StyleTranslate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.Equals(b);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !a.Equals(b);
        public bool Equals(StyleTranslate other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleTranslate other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
