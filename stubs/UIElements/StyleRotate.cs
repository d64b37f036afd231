// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleRotate: a rotation style value, or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value in this stub keeps any keyword already held; Unity's setter also resets
    /// keyword to Undefined.
    /// </summary>
    public struct StyleRotate : IStyleValue<Rotate>, IEquatable<StyleRotate>
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.Equals(b);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !a.Equals(b);
        public bool Equals(StyleRotate other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleRotate other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
