// Stand-in for UI Toolkit's UnityEngine.UIElements.BackgroundPosition: a background position on one axis.
using System;

namespace UnityEngine.UIElements
{
    public struct BackgroundPosition : IEquatable<BackgroundPosition>
    {
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }

        public BackgroundPosition(BackgroundPositionKeyword keyword) : this(keyword, 0f) { }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }

        public static bool operator ==(BackgroundPosition a, BackgroundPosition b) => a.Equals(b);
        public static bool operator !=(BackgroundPosition a, BackgroundPosition b) => !a.Equals(b);
        public bool Equals(BackgroundPosition other) => keyword == other.keyword && offset == other.offset;
        public override bool Equals(object obj) => obj is BackgroundPosition other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, offset);
    }
}
