// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleTransformOrigin: a transform-origin style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    public struct StyleTransformOrigin : IStyleValue<TransformOrigin>, IEquatable<StyleTransformOrigin>
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword keyword) => new StyleTransformOrigin(keyword);
        public static bool operator ==(StyleTransformOrigin a, StyleTransformOrigin b) => a.Equals(b);
        public static bool operator !=(StyleTransformOrigin a, StyleTransformOrigin b) => !a.Equals(b);
        public bool Equals(StyleTransformOrigin other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleTransformOrigin other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
