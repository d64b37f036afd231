// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleList<T>: a list style value (transitions), or a keyword.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Setting value here keeps any keyword already held; Unity's setter also resets keyword to
    /// Undefined.
    /// </summary>
    public struct StyleList<T> : IStyleValue<List<T>>, IEquatable<StyleList<T>>
    {
        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleList(List<T> v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword keyword) { value = null; this.keyword = keyword; }

        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
        public static implicit operator StyleList<T>(StyleKeyword keyword) => new StyleList<T>(keyword);
        public static bool operator ==(StyleList<T> a, StyleList<T> b) => a.Equals(b);
        public static bool operator !=(StyleList<T> a, StyleList<T> b) => !a.Equals(b);
        public bool Equals(StyleList<T> other) => keyword == other.keyword && ReferenceEquals(value, other.value);
        public override bool Equals(object obj) => obj is StyleList<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }
}
