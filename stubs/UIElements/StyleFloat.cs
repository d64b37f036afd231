// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleFloat: a float style value (opacity, flex-grow, ...), or a keyword.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value in this stub keeps any keyword already held; Unity's setter also resets
    /// keyword to Undefined.
    /// </summary>
    public struct StyleFloat : IStyleValue<float>, IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleFloat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }
}
